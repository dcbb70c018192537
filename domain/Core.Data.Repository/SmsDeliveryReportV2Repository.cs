/*
 * Serves the shared SMS delivery summaries as a paged MUI grid and as a filtered, ordered export
 * list.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class SmsDeliveryReportV2Repository : Repository<SmsDeliveryReport>, ISmsDeliveryReportV2Repository
{
    public SmsDeliveryReportV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<MuiDataGridResponse<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, MuiDataGridQueryOption query)
    {
        return ReportRowQueries.SmsSummaries(Db, companyCode)
            .ToMuiGridAsync(query, q => q.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo));
    }

    public async Task<List<SmsDeliveryReportSummary>> GetSmsReportSummaryXlsx(string companyCode, ReportQueryXlsx request)
    {
        // A null request is treated as empty, which gives every SMS row of the company.
        request ??= new ReportQueryXlsx();
        // A blank TemplateNo is passed as null, which keeps all templates.
        var query = ReportRowQueries.SmsSummaries(Db, companyCode, string.IsNullOrWhiteSpace(request.TemplateNo) ? null : request.TemplateNo);
        if (request.DateStart.HasValue) query = query.Where(w => w.DateStart >= request.DateStart.Value);
        if (request.DateEnd.HasValue)
        {
            // Makes the end date inclusive, so a date-only end covers that whole day.
            var end = ReportRowQueries.EndExclusive(request.DateEnd.Value);
            query = query.Where(w => w.DateStart < end);
        }
        if (!string.IsNullOrWhiteSpace(request.ProductCode)) query = query.Where(w => w.ProductCode == request.ProductCode);
        // Search runs over DocumentNo, BuyerName and SmstelNo, after all the other filters.
        query = query.Search(request.Search, new[] { nameof(SmsDeliveryReportSummary.DocumentNo), nameof(SmsDeliveryReportSummary.BuyerName), nameof(SmsDeliveryReportSummary.SmstelNo) });
        return await query.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo).ToListAsync();
    }
}
