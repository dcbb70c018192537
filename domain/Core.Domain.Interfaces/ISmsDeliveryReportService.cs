/*
 * Service form of the SMS summary query; it does not take the display-limit date.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISmsDeliveryReportService
{
    Task<ListWithIndexOf<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
}
