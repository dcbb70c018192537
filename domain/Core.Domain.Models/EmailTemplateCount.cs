namespace valdaRia.Core.Domain.Models;

// Number of custom email templates of a company (the built-in default ET001 is not counted).
public class EmailTemplateCount
{
    public string CompanyCode { get; set; }
    public int TotalCount { get; set; }
    public int ActiveCount { get; set; }
}
