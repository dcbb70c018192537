/*
 * A company's SMS delivery summaries as a Syncfusion-paged list, limited by a record display date.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISmsDeliveryReportRepository : IRepository<SmsDeliveryReport>
{
    Task<ListWithIndexOf<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime recordDisplayLimit);
}
