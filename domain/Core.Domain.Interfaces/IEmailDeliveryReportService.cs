/*
 * Contract for a company's paged e-mail delivery report summary, taking no display-limit argument.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailDeliveryReportService
{
    Task<ListWithIndexOf<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
}
