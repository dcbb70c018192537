/*
 * Entity for one document of an import job, keyed by EtaxNo and DocumentNo together through EF
 * Core's PrimaryKey attribute. EtaxNo is also the foreign key to the parent JobTask, so each
 * detail belongs to one job. Item lines and request log details point back with the same pair.
 * ETaxNo is an unmapped alias, so code using either spelling reaches the one stored column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// One document of a job.
[PrimaryKey(nameof(EtaxNo), nameof(DocumentNo))]
public class JobTaskDetail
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
    public DateTime? RefDocumentDate { get; set; }

    public string SellerNo { get; set; }
    public string SellerTaxNo { get; set; }
    public string SellerName { get; set; }
    public string BuyerNo { get; set; }
    // 13-digit tax id, or 18 characters with the 5-digit branch appended.
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string TaxIdSchemeId { get; set; }

    /// <summary>
    /// The amounts are nullable, so any sum or comparison over them must decide how to treat a
    /// missing value.
    /// </summary>
    public decimal? Price { get; set; }
    public string DiscountName { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
    public bool IsVatIncluded { get; set; }

    // Comma-separated addresses.
    public string EmailAddress1 { get; set; }
    public string EmailAddress2 { get; set; }
    public string SmstelNo { get; set; }
    public DocumentDeliveryMethods DeliveryMethod { get; set; }
    // Encrypted with EncryptionHelper.
    public string Pdfpassword { get; set; }
    public string Xmlpath { get; set; }
    public string Pdfpath { get; set; }
    public long? PdfDocOneFileId { get; set; }
    public long? XmlDocOneFileId { get; set; }
    // JSON of the imported custom fields.
    public string Custom { get; set; }
    public string Remark { get; set; }

    public int StatusId { get; set; }
    public int? EmailStatusId { get; set; }
    public int? RdstatusId { get; set; }
    public string ConversationId { get; set; }
    public DateTime? DateAutoSendRd { get; set; }
    public string ErrorMessage { get; set; }

    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
    public DateTime? DateCompleted { get; set; }

    /// <summary>
    /// NotMapped keeps EF from creating a second column. The setter writes EtaxNo, so both names
    /// always read the same value.
    /// </summary>
    [NotMapped]
    public string ETaxNo { get => EtaxNo; set => EtaxNo = value; }

    /// <summary>
    /// EtaxNo alone is the foreign key here, matching JobTask's single-column key; DocumentNo plays
    /// no part in this link.
    /// </summary>
    [ForeignKey(nameof(EtaxNo))]
    public JobTask JobTask { get; set; }
    /// <summary>
    /// Items and request log details join back through their own ETaxNo/EtaxNo and DocumentNo
    /// columns onto this entity's composite key.
    /// </summary>
    public ICollection<JobTaskDetailItem> JobTaskDetailItems { get; set; } = new List<JobTaskDetailItem>();
    public ICollection<RequestLogDetail> RequestLogDetails { get; set; } = new List<RequestLogDetail>();
}
