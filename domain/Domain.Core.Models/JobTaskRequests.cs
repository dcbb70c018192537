/*
 * Entity for a tax-invoice request, keyed by a Guid. The buyer address is stored apart, in a
 * JobTaskDetailRequests row with the same JobTaskRequestId. JobTaskRequestDto inherits every field
 * here unchanged.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A tax invoice requested by a LINE user for a receipt.
public class JobTaskRequests
{
    /// <summary>
    /// JobTaskDetailRequests uses this same value as both its key and its foreign key, which makes
    /// the address row one-to-one with the request.
    /// </summary>
    [Key]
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
    // JobRequestStatus
    public int StatusId { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
