using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// The reports and dashboards that were stored procedures, computed in LINQ over the documents
// (JobTaskDetails), their jobs and their delivery reports.
public class StoreProcedureRepository : IStoreProcedureRepository
{
    private readonly ValdaRiaDbContext db;

    public StoreProcedureRepository(ValdaRiaDbContext context)
    {
        db = context;
    }

    // "Base" rows: issued documents dated in the range; "Reference" rows: the issued documents
    // of the company that base rows refer to by RefDocumentNo.
    public async Task<List<ReportJobTaskDaily>> DataGridDailyReport(string companyCode, string productCodes, DateTime dateStart, DateTime dateEnd, string templateNo, string documentTypes = null)
    {
        var end = ReportRowQueries.EndExclusive(dateEnd);
        var details = Documents(companyCode).Issued().Where(d => d.DateDocument >= dateStart && d.DateDocument < end);
        var products = SplitList(productCodes);
        if (products.Count > 0) details = details.Where(d => products.Contains(d.ProductCode));
        var types = SplitList(documentTypes);
        if (types.Count > 0) details = details.Where(d => types.Contains(d.DocumentType));
        if (!string.IsNullOrWhiteSpace(templateNo)) details = details.Where(d => d.TemplateNo == templateNo);

        var rows = await ReportRowQueries.DailyRows(db, details, "Base").ToListAsync();
        var refNos = rows.Where(r => !string.IsNullOrWhiteSpace(r.RefDocumentNo)).Select(r => r.RefDocumentNo).Distinct().ToList();
        if (refNos.Count > 0)
        {
            var references = Documents(companyCode).Issued().Where(d => refNos.Contains(d.DocumentNo));
            rows.AddRange(await ReportRowQueries.DailyRows(db, references, "Reference").ToListAsync());
        }
        return rows;
    }

    // The report rows are computed from the documents on every read, so nothing stored needs rebuilding.
    public Task UpdateReportDateDocumentByETaxNo(string companyCode, string eTaxNo) => Task.CompletedTask;

    // DatePartValue is the day of month, month number or year of the creation date (interval 1, 2, 3).
    public List<TransactionSummaryItem> TransactionSummary(string companyCode, int interval, DateTime start, DateTime? end, string productCode)
    {
        var details = Documents(companyCode).Where(d => d.StatusId == ReportRowQueries.Success && d.DateCreated >= start);
        if (end.HasValue)
        {
            var to = ReportRowQueries.EndExclusive(end.Value);
            details = details.Where(d => d.DateCreated < to);
        }
        if (!string.IsNullOrWhiteSpace(productCode)) details = details.Where(d => d.ProductCode == productCode);

        return details
            .Select(d => new { d.DocumentType, Part = interval == 2 ? d.DateCreated.Month : interval == 3 ? d.DateCreated.Year : d.DateCreated.Day })
            .GroupBy(x => new { x.DocumentType, x.Part })
            .Select(g => new { g.Key.DocumentType, g.Key.Part, Count = g.Count() })
            .OrderBy(o => o.DocumentType).ThenBy(o => o.Part)
            .AsEnumerable()
            .Select(s => new TransactionSummaryItem { DocumentType = s.DocumentType, DatePartValue = s.Part.ToString(), Count = s.Count })
            .ToList();
    }

    // Jobs created from start to end (to the end of start's day, month or year without an end):
    // waiting = not final, positive = success, negative = failed or cancelled. TotalByTime counts
    // the jobs of the day, month or year that contains start.
    public JobSummaryResult JobSummary(string companyCode, JobSummaryType summaryType, DateTime start, DateTime? end, string productCode)
    {
        var unitStart = summaryType switch
        {
            JobSummaryType.ByYear => new DateTime(start.Year, 1, 1),
            JobSummaryType.ByMonth => new DateTime(start.Year, start.Month, 1),
            _ => start.Date
        };
        var unitEnd = summaryType switch
        {
            JobSummaryType.ByYear => unitStart.AddYears(1),
            JobSummaryType.ByMonth => unitStart.AddMonths(1),
            _ => unitStart.AddDays(1)
        };
        var to = end.HasValue ? ReportRowQueries.EndExclusive(end.Value) : unitEnd;

        var jobs = db.JobTasks.Where(j => j.CompanyCode == companyCode);
        if (!string.IsNullOrWhiteSpace(productCode)) jobs = jobs.Where(j => j.ProductCode == productCode);

        var counts = jobs.Where(j => j.DateCreated >= start && j.DateCreated < to)
            .GroupBy(j => j.StatusId)
            .Select(g => new { StatusId = g.Key, Count = g.Count() })
            .ToList();

        return new JobSummaryResult
        {
            TotalAmount = counts.Sum(c => c.Count),
            TotalByTime = jobs.Count(j => j.DateCreated >= unitStart && j.DateCreated < unitEnd),
            TotalWaiting = counts.Where(c => c.StatusId < (int)JobStatus.RejectedByRd).Sum(c => c.Count),
            TotalPositive = counts.Where(c => c.StatusId == ReportRowQueries.Success).Sum(c => c.Count),
            TotalNegative = counts.Where(c => c.StatusId >= (int)JobStatus.RejectedByRd && c.StatusId != ReportRowQueries.Success).Sum(c => c.Count)
        };
    }

    // Documents in the range counted by their latest email status (JobTaskDetail.EmailStatusId).
    public async Task<List<DashboardStatusCount>> GetDashboardEmailCountAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken)
    {
        return await Documents(companyCode).InRange(dateField, dateFrom, ReportRowQueries.EndExclusive(dateTo))
            .Where(d => d.EmailStatusId != null)
            .GroupBy(d => d.EmailStatusId.Value)
            .Select(g => new DashboardStatusCount { StatusId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
    }

    // SMS sends of the documents in the range, counted by their status.
    public async Task<List<DashboardStatusCount>> GetDashboardSmsCountAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken)
    {
        var details = Documents(companyCode).InRange(dateField, dateFrom, ReportRowQueries.EndExclusive(dateTo));
        return await (from s in db.SmsdeliveryReports
                      join d in details on new { s.EtaxNo, s.DocumentNo } equals new { d.EtaxNo, d.DocumentNo }
                      group s by s.StatusId into g
                      select new DashboardStatusCount { StatusId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
    }

    // Documents in the range by RD status; without one, a failed document gives its own status, a
    // cancelled one 0 and any other -1 (scheduled, not sent yet).
    public async Task<List<DashboardStatusCount>> GetDashboardTransferRdAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken)
    {
        return await Documents(companyCode).InRange(dateField, dateFrom, ReportRowQueries.EndExclusive(dateTo))
            .Select(d => d.RdstatusId ?? (d.StatusId >= (int)JobStatus.RejectedByRd && d.StatusId < ReportRowQueries.Canceled ? d.StatusId
                : d.StatusId == ReportRowQueries.Canceled ? 0 : -1))
            .GroupBy(s => s)
            .Select(g => new DashboardStatusCount { StatusId = g.Key, Count = g.Count() })
            .ToListAsync(cancellationToken);
    }

    // Successful documents in the range; customers are distinct buyer tax numbers.
    public async Task<DashboardMetric> GetDashboardMetricAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken)
    {
        var details = Documents(companyCode).InRange(dateField, dateFrom, ReportRowQueries.EndExclusive(dateTo))
            .Where(d => d.StatusId == ReportRowQueries.Success);
        var totals = await details.GroupBy(d => 1)
            .Select(g => new
            {
                Count = g.Count(),
                Price = g.Sum(x => x.Price ?? 0),
                Vat = g.Sum(x => x.Vat ?? 0),
                Total = g.Sum(x => x.Total ?? 0)
            }).FirstOrDefaultAsync(cancellationToken);
        var customers = await details.Where(d => d.BuyerTaxNo != null && d.BuyerTaxNo != "").Select(d => d.BuyerTaxNo).Distinct().CountAsync(cancellationToken);

        return new DashboardMetric
        {
            TotalDocument = totals?.Count ?? 0,
            TotalCustomer = customers,
            TotalPrice = totals?.Price ?? 0,
            TotalVat = totals?.Vat ?? 0,
            TotalAmount = totals?.Total ?? 0
        };
    }

    // Successful documents of the year per document type and month (1..12).
    public async Task<List<DashboardTransaction>> GetDashboardTransactionsAsync(string companyCode, int year, string types, string dateField, CancellationToken cancellationToken)
    {
        var from = new DateTime(year, 1, 1);
        var details = Documents(companyCode).InRange(dateField, from, from.AddYears(1)).Where(d => d.StatusId == ReportRowQueries.Success);
        var typeList = SplitList(types);
        if (typeList.Count > 0) details = details.Where(d => typeList.Contains(d.DocumentType));
        var byDocumentDate = ReportRowQueries.IsDocumentDate(dateField);

        return await details
            .Select(d => new { d.DocumentType, Month = byDocumentDate ? d.DateDocument.Month : d.DateCreated.Month })
            .GroupBy(x => new { x.DocumentType, x.Month })
            .Select(g => new DashboardTransaction { DocumentType = g.Key.DocumentType, Month = g.Key.Month, Count = g.Count() })
            .ToListAsync(cancellationToken);
    }

    private IQueryable<JobTaskDetail> Documents(string companyCode) => db.JobTaskDetails.Where(d => d.CompanyCode == companyCode);

    private static List<string> SplitList(string values) =>
        string.IsNullOrWhiteSpace(values)
            ? new List<string>()
            : values.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
