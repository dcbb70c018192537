namespace valdaRia.Domain.Core.Models;

// A LINE tax invoice request with the buyer address it was made with (mapped from
// JobTaskRequests; Address is set from the request detail).
public class JobTaskRequestResponse
{
    public Guid JobTaskRequestId { get; set; }
    public string CompanyCode { get; set; }
    public string LineUserId { get; set; }
    public string LiffId { get; set; }
    public string BuyerName { get; set; }
    public string DocumentNo { get; set; }
    public string ReceiptNo { get; set; }
    // JSON of the referenced documents.
    public string RefDocumentMetadata { get; set; }
    public string TaxSchemeId { get; set; }
    public string EmailAddress { get; set; }
    public string PhoneNumber { get; set; }
    public decimal Total { get; set; }
    public DateTime DateRequest { get; set; }
    public int JobType { get; set; }
    public int StatusId { get; set; }
    public DateTime DateCreated { get; set; }
    public Address Address { get; set; }
}
