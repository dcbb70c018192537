/*
 * Holds one document of a hand-entered job, identified by EtaxNo and DocumentNo, with seller,
 * buyer, amounts, delivery contacts, file paths and status. Its JobTaskDetailStates list carries
 * the document's step statuses.
 */
namespace valdaRia.Domain.Core.Dtos;

// A document of a manual job (mapped onto JobTaskDetail), with its step statuses.
public class JobTaskDetailManualDto
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string DocumentType { get; set; }
    public DateTime DateDocument { get; set; }
    public string Purpose { get; set; }
    public string RefDocumentNo { get; set; }
    /// <summary>
    /// Nullable, unlike DateDocument, so a document with no referenced document leaves it null.
    /// </summary>
    public DateTime? RefDocumentDate { get; set; }
    public string SellerNo { get; set; }
    public string SellerTaxNo { get; set; }
    public string SellerName { get; set; }
    public string BuyerNo { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string TaxIdSchemeId { get; set; }
    public decimal? Price { get; set; }
    public string DiscountName { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
    public bool IsVatIncluded { get; set; }
    public string EmailAddress1 { get; set; }
    public string SmstelNo { get; set; }
    public string Xmlpath { get; set; }
    public string Pdfpath { get; set; }
    public string Remark { get; set; }
    /// <summary>
    /// Holds a JobStatus id, the same scale as StatusId on the owning job.
    /// </summary>
    public int StatusId { get; set; }
    /// <summary>
    /// Holds a TransferRdStatus id, or null when no Revenue Department status is recorded.
    /// </summary>
    public int? RdstatusId { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateCompleted { get; set; }
    /// <summary>
    /// Starts as an empty list, so states can be added without a null check.
    /// </summary>
    public List<JobTaskDetailStateManualDto> JobTaskDetailStates { get; set; } = new();
}
