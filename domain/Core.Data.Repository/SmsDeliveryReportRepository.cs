/*
 * Pages a company's SMS delivery summaries into a Syncfusion grid, newest send date first.
 */
namespace valdaRia.Core.Data.Repository;

public class SmsDeliveryReportRepository : Repository<SmsDeliveryReport>, ISmsDeliveryReportRepository
{
    public SmsDeliveryReportRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<ListWithIndexOf<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime recordDisplayLimit)
    {
        // recordDisplayLimit is compared with DateStart, which falls back to other dates when
        // DateSent is null, so rows dated before the limit are hidden.
        return ReportRowQueries.SmsSummaries(Db, companyCode)
            .Where(w => w.DateStart >= recordDisplayLimit)
            .ToSyncfusionGridAsync(adapterRequest, q => q.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo));
    }
}
