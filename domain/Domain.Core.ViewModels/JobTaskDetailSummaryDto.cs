/*
 * Lighter than JobTaskDetailSummary: it has no product, template or per-file statuses. The RD,
 * e-mail and SMS statuses are nullable, so a document with no such delivery can carry null for
 * them.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One row of the document grid. IsFileExpired is set for rows created before the company's
// display limit.
public class JobTaskDetailSummaryDto
{
    public string EtaxNo { get; set; }
    public string CompanyCode { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string RefDocumentNo { get; set; }
    public DateTime? DateDocument { get; set; }
    public string SellerName { get; set; }
    public string SellerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string BuyerTaxNo { get; set; }
    public decimal Price { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
    public int StatusId { get; set; }
    public int? RdstatusId { get; set; }
    public int? EmailDeliveryStatus { get; set; }
    public int? SmsDeliveryStatus { get; set; }
    public string CreatedBy { get; set; }
    public DateTime DateCreated { get; set; }
    /// <summary>
    /// A stored flag set by whatever builds the row; nothing in this class computes it.
    /// </summary>
    public bool IsFileExpired { get; set; }
}
