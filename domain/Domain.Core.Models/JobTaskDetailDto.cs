/*
 * Flat projection of a document's buyer, type and pricing fields with no navigation properties, so
 * it can be returned without loading the job or item lines.
 */
namespace valdaRia.Domain.Core.Models;

public class JobTaskDetailDto
{
    public string ETaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public string BuyerTaxNo { get; set; }
    public DateTime DateCreated { get; set; }
    public string DocumentType { get; set; }
    public decimal? Price { get; set; }
    public decimal? Discount { get; set; }
    public string DiscountName { get; set; }
    public bool IsVatIncluded { get; set; }
}
