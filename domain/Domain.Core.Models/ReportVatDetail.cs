/*
 * Row shape for a report query result. Keyless lets EF Core map it without a primary key, and EF
 * Core does not track keyless results, so rows are read-only.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// One document line of a daily sales-VAT report.
[Keyless]
public class ReportVatDetail
{
    public string CompanyCode { get; set; }
    public string JobOrderNo { get; set; }
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public DateTime DateDocument { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    /// <summary>
    /// Amounts are nullable, so totals built from these rows must handle missing values.
    /// </summary>
    public decimal? Price { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
    public DateTime DateCreated { get; set; }
}
