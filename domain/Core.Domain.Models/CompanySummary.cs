namespace valdaRia.Core.Domain.Models;

// One company row of the company summary grid and xlsx. It lives here because CompanyService
// names it as Domain.Models.CompanySummary (= valdaRia.Core.Domain.Models).
public class CompanySummary
{
    public string CompanyCode { get; set; }
    public string CompanySymbol { get; set; }
    public string CompanyName { get; set; }
    public string TaxId { get; set; }
    public int ProductCount { get; set; }
    public bool JobType { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
}
