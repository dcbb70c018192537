/*
 * Grid, report and lookup queries over job documents. Most of them build their rows through
 * JobTaskDetailRepository.Summaries, so statuses resolve the same way as in the older repository.
 * Filters are applied to the untracked OfCompany query first, and only then projected. The daily
 * and count reports page in two stages: the main query runs or is paged first, then a second query
 * or an in-memory step enriches the results.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class JobTaskDetailV2Repository : Repository<JobTaskDetail>, IJobTaskDetailV2Repository
{
    public JobTaskDetailV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// A null or empty companyCode means every company.
    /// </summary>
    private IQueryable<JobTaskDetail> OfCompany(string companyCode) =>
        DbSet.AsNoTracking().Where(d => companyCode == null || companyCode == "" || d.CompanyCode == companyCode);

    /// <summary>
    /// Same rows as the Syncfusion GetByTaskNo, handed to the MUI grid instead.
    /// </summary>
    public Task<MuiDataGridResponse<JobTaskDetailSummary>> GetByTaskNo(string eTaxNo, MuiDataGridQueryOption query, string companyCode, DateTime dayRecordDisplayLimit) =>
        JobTaskDetailRepository.Summaries(Db, OfCompany(companyCode).Where(d => d.EtaxNo == eTaxNo && d.DateCreated >= dayRecordDisplayLimit))
            .OrderBy(d => d.DocumentNo).ToMuiGridAsync(query);

    public Task<List<JobTaskDetailSummary>> GetJobDetailReportSummaryXlsx(string companyCode, string eTaxNo, ReportQueryXlsx request)
    {
        var details = OfCompany(companyCode).Where(d => d.EtaxNo == eTaxNo);
        // A null request skips all filters, and the whole job is exported.
        if (request != null)
        {
            if (request.DateStart.HasValue)
            {
                // Only the date part counts, so any time on DateStart includes that whole day.
                var start = request.DateStart.Value.Date;
                details = details.Where(d => d.DateDocument >= start);
            }
            if (request.DateEnd.HasValue)
            {
                // The end bound is midnight after DateEnd, so documents dated anytime on DateEnd
                // are included.
                var end = request.DateEnd.Value.Date.AddDays(1);
                details = details.Where(d => d.DateDocument < end);
            }
            if (!string.IsNullOrWhiteSpace(request.ProductCode)) details = details.Where(d => d.ProductCode == request.ProductCode);
            if (!string.IsNullOrWhiteSpace(request.TemplateNo)) details = details.Where(d => d.TemplateNo == request.TemplateNo);
        }
        var rows = JobTaskDetailRepository.Summaries(Db, details);
        // The search runs on the projected rows, across DocumentNo, BuyerName and BuyerTaxNo only.
        if (!string.IsNullOrWhiteSpace(request?.Search))
        {
            rows = rows.Search(request.Search, new[] { nameof(JobTaskDetailSummary.DocumentNo), nameof(JobTaskDetailSummary.BuyerName), nameof(JobTaskDetailSummary.BuyerTaxNo) });
        }
        return rows.OrderBy(d => d.DocumentNo).ToListAsync();
    }

    // Base rows: the product's documents dated on that day (one page of them). Reference rows:
    // documents of the company that refer to a base row of the page.
    public async Task<MuiDataGridResponse<DailyJobTaskDetail>> GetJobTaskDetailsForDate(string companyCode, string productCode, string templateNo, string date, MuiDataGridQueryOption query)
    {
        // Invariant-culture parsing is tried first, then the three exact formats. A date matching
        // none of them returns an empty response instead of failing.
        if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            && !DateTime.TryParseExact(date, new[] { "yyyyMMdd", "dd/MM/yyyy", "dd-MM-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
        {
            return new MuiDataGridResponse<DailyJobTaskDetail>();
        }
        var start = day.Date;
        var end = start.AddDays(1);
        var baseRows = OfCompany(companyCode)
            .Where(d => d.DateDocument >= start && d.DateDocument < end
                && (productCode == null || productCode == "" || d.ProductCode == productCode)
                && (templateNo == null || templateNo == "" || d.TemplateNo == templateNo))
            .Select(d => new DailyJobTaskDetail
            {
                EtaxNo = d.EtaxNo,
                DocumentNo = d.DocumentNo,
                DocumentType = d.DocumentType,
                RefDocumentNo = d.RefDocumentNo,
                DataType = "Base",
                StatusId = d.StatusId,
                Price = d.Price,
                Vat = d.Vat,
                Total = d.Total
            })
            .OrderBy(d => d.DocumentNo);
        // Only base rows are paged. Reference rows are appended afterwards, so a page can hold
        // more rows than the grid asked for.
        var page = await baseRows.ToMuiGridAsync(query);
        // An empty page skips the reference query.
        var documentNos = page.Result.Select(r => r.DocumentNo).Distinct().ToList();
        if (documentNos.Count > 0)
        {
            // References are limited by company only, not by day, product or template, so a
            // reference dated on another day still appears under its base row.
            var references = await OfCompany(companyCode)
                .Where(d => d.RefDocumentNo != null && documentNos.Contains(d.RefDocumentNo))
                .Select(d => new DailyJobTaskDetail
                {
                    EtaxNo = d.EtaxNo,
                    DocumentNo = d.DocumentNo,
                    DocumentType = d.DocumentType,
                    RefDocumentNo = d.RefDocumentNo,
                    DataType = "Reference",
                    StatusId = d.StatusId,
                    Price = d.Price,
                    Vat = d.Vat,
                    Total = d.Total
                })
                .OrderBy(d => d.DocumentNo).ToListAsync();
            // References follow all base rows, each group in DocumentNo order.
            page.Result.AddRange(references);
        }
        return page;
    }

    // The newest document (by creation) of each requested number, optionally of one type.
    public async Task<List<JobTaskDetailSummary>> GetLatestJobTaskDetailsByDocumentNo(string companyCode, DocumentSearchRequest request)
    {
        // Blank and duplicate numbers are dropped. The list keeps its request order, which later
        // sets the order of the result.
        var numbers = request?.DocumentNos?.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        if (numbers == null || numbers.Count == 0) return new List<JobTaskDetailSummary>();
        var details = OfCompany(companyCode).Where(d => numbers.Contains(d.DocumentNo));
        if (!string.IsNullOrWhiteSpace(request.DocumentType))
        {
            details = details.Where(d => d.DocumentType == request.DocumentType);
        }
        // Summary rows carry no creation time, so a second query reads DateCreated with the same
        // filters. The two lists are then matched in memory on EtaxNo and DocumentNo.
        var rows = await JobTaskDetailRepository.Summaries(Db, details).ToListAsync();
        var created = await details.Select(d => new { d.EtaxNo, d.DocumentNo, d.DateCreated }).ToListAsync();
        // A number found in several jobs keeps only its most recently created row. Numbers with no
        // document are simply absent, and the rest follow their position in the request.
        return rows
            .Select(r => new { Row = r, Created = created.First(c => c.EtaxNo == r.EtaxNo && c.DocumentNo == r.DocumentNo).DateCreated })
            .GroupBy(r => r.Row.DocumentNo)
            .Select(g => g.OrderByDescending(r => r.Created).First().Row)
            .OrderBy(r => numbers.IndexOf(r.DocumentNo))
            .ToList();
    }

    // Per product and day of creation: all documents, successes (9999), failures (9100-9989),
    // cancellations (9990) and those still waiting (below 9100).
    public async Task<MuiDataGridResponse<JobTaskDetailCountReport>> GetReportJobTaskDetailCount(string companyCode, MuiDataGridQueryOption query)
    {
        // The grouping and counts run in the database, keyed on the date part of DateCreated plus
        // product and template. A product with two templates yields two rows for the same day.
        var groups = await OfCompany(companyCode)
            .GroupBy(d => new { d.DateCreated.Date, d.ProductCode, d.TemplateNo })
            .Select(g => new JobTaskDetailCountReport
            {
                DateCycle = g.Key.Date,
                ProductCode = g.Key.ProductCode,
                TemplateNo = g.Key.TemplateNo,
                TotalCount = g.Count(),
                SuccessCount = g.Count(d => d.StatusId == (int)JobStatus.Success),
                FailCount = g.Count(d => d.StatusId >= (int)JobStatus.RejectedByRd && d.StatusId < (int)JobStatus.Canceled),
                WaitingCount = g.Count(d => d.StatusId < (int)JobStatus.RejectedByRd),
                CancelCount = g.Count(d => d.StatusId == (int)JobStatus.Canceled)
            })
            .ToListAsync();
        // Product names for all groups are read in one query. A group with no matching product and
        // template keeps a null ProductName.
        var productCodes = groups.Select(g => g.ProductCode).Distinct().ToList();
        var products = await Db.Products.AsNoTracking().Where(p => productCodes.Contains(p.ProductCode))
            .Select(p => new { p.ProductCode, p.TemplateNo, p.ProductName }).ToListAsync();
        foreach (var row in groups)
        {
            row.ProductName = products.FirstOrDefault(p => p.ProductCode == row.ProductCode && p.TemplateNo == row.TemplateNo)?.ProductName;
        }
        // Sorting and grid paging here run in memory over the full list of groups already loaded.
        return await groups.AsQueryable().OrderByDescending(g => g.DateCycle).ThenBy(g => g.ProductCode).ToMuiGridAsync(query);
    }
}
