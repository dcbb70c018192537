/*
 * Flat row joining a job's product and template to a document's number, type, reference, date,
 * seller, buyer and amounts. It also holds separate status ids for overall, XML, PDF, e-mail, SMS
 * and RD, start and completion times, and two download flags.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One document of a job with its generation and delivery statuses. DataType is "Base" or
// "Reference"; the status columns hold status ids.
public class JobTaskDetailSummary
{
    public string EtaxNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string RefDocumentNo { get; set; }
    public string DataType { get; set; }
    public DateTime? DateDocument { get; set; }
    public string SellerName { get; set; }
    public string SellerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string BuyerTaxNo { get; set; }
    /// <summary>
    /// Price, Vat and Total are non-nullable here, unlike in VwJobTaskDetailHistory, so whatever
    /// builds this row must supply a number for each.
    /// </summary>
    public decimal Price { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
    public int StatusId { get; set; }
    public int XmlStatus { get; set; }
    public int PdfStatus { get; set; }
    public int EmailDeliveryStatus { get; set; }
    public int SmsDeliveryStatus { get; set; }
    /// <summary>
    /// Shares its name with the TransferRdStatus enum, but here it is a plain int status id.
    /// </summary>
    public int TransferRdStatus { get; set; }
    public DateTime? DateStart { get; set; }
    public DateTime? DateCompleted { get; set; }
    /// <summary>
    /// IsDowloadPdf and IsDowloadXml are plain flags; nothing in this class ties them to PdfStatus
    /// or XmlStatus.
    /// </summary>
    public bool IsDowloadPdf { get; set; }
    public bool IsDowloadXml { get; set; }
}
