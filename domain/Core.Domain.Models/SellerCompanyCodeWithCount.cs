namespace valdaRia.Core.Domain.Models;

// Number of documents to import for one seller company code.
public class SellerCompanyCodeWithCount
{
    public string CompanyCode { get; set; }
    public int Count { get; set; }
}
