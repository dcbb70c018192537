namespace valdaRia.Domain.Core.Models;

// A LINE tax invoice request as returned to callers (mapped from JobTaskRequests). It converts
// back to the stored row, so it can be handed to code that updates the request.
public class JobTaskRequestDto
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
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }

    public static implicit operator JobTaskRequests(JobTaskRequestDto dto)
    {
        if (dto == null)
            return null;

        return new JobTaskRequests
        {
            JobTaskRequestId = dto.JobTaskRequestId,
            CompanyCode = dto.CompanyCode,
            LineUserId = dto.LineUserId,
            LiffId = dto.LiffId,
            BuyerName = dto.BuyerName,
            DocumentNo = dto.DocumentNo,
            ReceiptNo = dto.ReceiptNo,
            RefDocumentMetadata = dto.RefDocumentMetadata,
            TaxSchemeId = dto.TaxSchemeId,
            EmailAddress = dto.EmailAddress,
            PhoneNumber = dto.PhoneNumber,
            Total = dto.Total,
            DateRequest = dto.DateRequest,
            JobType = dto.JobType,
            StatusId = dto.StatusId,
            DateCreated = dto.DateCreated,
            CreatedBy = dto.CreatedBy,
            DateModified = dto.DateModified,
            ModifiedBy = dto.ModifiedBy
        };
    }
}
