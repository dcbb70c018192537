/*
 * With [Keyless], EF Core does not track these rows and cannot insert or update them, so the type
 * serves only reads. Each row carries a document's identifiers, the buyer's tax and address codes,
 * contact fields, amounts and remark. The amounts are nullable, but IsVatIncluded and DateCreated
 * are not, so the query that fills this type must return a value for both on every row.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// A document with its buyer block and template token, as shown on the task detail screen.
[Keyless]
public class VwJobTaskDetailHistory
{
    public string ETaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string CompanyCode { get; set; }
    public string TemplateToken { get; set; }
    public string ConversationId { get; set; }
    public string RefDocumentNo { get; set; }
    public string SellerTaxNo { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string BuyerBranchCode { get; set; }
    public string BuyerTaxIdSchemeId { get; set; }
    public string BuyerBuildingNumber { get; set; }
    public string BuyerAddress { get; set; }
    public string BuyerSubDistrictCode { get; set; }
    public string BuyerDistrictCode { get; set; }
    public string BuyerProvinceCode { get; set; }
    public string BuyerCountryCode { get; set; }
    public string BuyerPostCode { get; set; }
    public string EmailAddress1 { get; set; }
    public string EmailAddress2 { get; set; }
    public string SmstelNo { get; set; }
    public decimal? Price { get; set; }
    public string DiscountName { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Vat { get; set; }
    public bool IsVatIncluded { get; set; }
    public decimal? Total { get; set; }
    public string Remark { get; set; }
    public DateTime DateCreated { get; set; }
}
