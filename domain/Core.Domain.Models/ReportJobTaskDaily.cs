/*
 * Carries one report document with its seller, buyer, money and employee columns, and exposes some
 * values under a second name through read-only properties.
 */
namespace valdaRia.Core.Domain.Models;

// One document row of the daily sales report (stored procedure result). DataType is "Base" or
// "Reference".
public class ReportJobTaskDaily
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public DateTime DocumentDate { get; set; }
    /// <summary>
    /// DateDocument, Price, DisplayName and DateCreated only return another property, so they
    /// mirror its value and cannot be set.
    /// </summary>
    public DateTime DateDocument => DocumentDate;
    public string SellerName { get; set; }
    public string SellerTaxNo { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    /// <summary>
    /// The money figures are nullable, so a row without an amount carries null rather than 0.
    /// </summary>
    public decimal? Amount { get; set; }
    public decimal? Price => Amount;
    public decimal? Discount { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
    public string DataType { get; set; }
    public string RefDocumentNo { get; set; }
    /// <summary>
    /// Nullable, so a row without a referenced document carries null here.
    /// </summary>
    public DateTime? RefDocumentDate { get; set; }
    public string Purpose { get; set; }
    public string GroupName { get; set; }
    public string ProductGroupName { get; set; }
    public int StatusId { get; set; }
    public string EmployeeName { get; set; }
    public string DisplayName => EmployeeName;
    public DateTime CreatedDate { get; set; }
    public DateTime DateCreated => CreatedDate;
}
