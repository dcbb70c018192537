/*
 * Repository contract for e-mail delivery reports: a paged summary bounded by a record display
 * limit, a lookup of one recipient's report, and status updates.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailDeliveryReportRepository : IRepository<EmailDeliveryReport>
{
    Task<ListWithIndexOf<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime recordDisplayLimit);
    Task<EmailDeliveryReport> GetReportByETaxNoAndDocumentNo(string eTaxNo, string documentNo, string emailAddress);
    /// <summary>
    /// Updates only the report of the given email address; the overload below updates every
    /// recipient.
    /// </summary>
    Task UpdateEmailStatusReport(string eTaxNo, string documentNo, string emailAddress, DeliveryStatus status, string message);
    // Updates every recipient's report of the document.
    Task UpdateEmailStatusReport(string eTaxNo, string documentNo, DeliveryStatus status, string message);
}
