namespace valdaRia.Domain.Core.Models;

// A LINE user's request for a tax invoice, as received.
public class JobTaskRequestDelivery
{
    // Ends with a four-character suffix that is cut off before use.
    public string CompanyCode { get; set; }
    public string LineUserId { get; set; }
    public string LiffId { get; set; }
    public Address Address { get; set; }
    public string DocumentNo { get; set; }
    public string ReceiptNo { get; set; }
    public object RefDocumentMetadata { get; set; }
    public decimal Total { get; set; }
    public DateTime DateRequest { get; set; }
    public int JobType { get; set; }
    public string CreateBy { get; set; }
    public string ModifiedBy { get; set; }
}
