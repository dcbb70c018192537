/*
 * Shapes a company's job task details directly into tax rows, per-day product summaries and daily
 * document lists, with no stored report table. Each public method starts from Documents, narrows
 * by status, and projects through TaxRows, DailySummaries or ReportRowQueries.DailyRows. Grid
 * methods page through ToMuiGridAsync, while the Xlsx methods apply XlsxFilter and a text search
 * and return the whole ordered list. Tax rows and summaries use only successful documents, while
 * the document lists also include cancelled ones.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// V2 sales-VAT grids and exports, computed from the company's documents.
public class ReportV2Repository : IReportV2Repository
{
    private readonly ValdaRiaDbContext db;

    public ReportV2Repository(ValdaRiaDbContext context)
    {
        db = context;
    }

    public Task<MuiDataGridResponse<ReportTaxViewModel>> GetReportTax(string companyCode, MuiDataGridQueryOption query)
    {
        // Tax rows are listed newest document date first, with DocumentNo breaking ties.
        return TaxRows(Documents(companyCode).Where(d => d.StatusId == ReportRowQueries.Success))
            .ToMuiGridAsync(query, q => q.OrderByDescending(o => o.DateDocument).ThenBy(o => o.DocumentNo));
    }

    public async Task<List<ReportTaxViewModel>> GetTaxSummaryXlsL(string companyCode, ReportQueryXlsx request)
    {
        // The export filters on the document date, which is the date the tax rows show.
        var details = XlsxFilter(Documents(companyCode).Where(d => d.StatusId == ReportRowQueries.Success), request, byDocumentDate: true);
        // Search covers DocumentNo, BuyerName and BuyerTaxNo. The export is sorted oldest first,
        // the opposite of the grid.
        return await TaxRows(details).Search(request?.Search, new[] { nameof(ReportTaxViewModel.DocumentNo), nameof(ReportTaxViewModel.BuyerName), nameof(ReportTaxViewModel.BuyerTaxNo) })
            .OrderBy(o => o.DateDocument).ThenBy(o => o.DocumentNo).ToListAsync();
    }

    public Task<MuiDataGridResponse<ReportVatSummaryV2>> GetReportDailySummaries(string companyCode, MuiDataGridQueryOption query)
    {
        // Each row is one creation day, product and template, so the grid shows the newest day
        // first.
        return DailySummaries(Documents(companyCode).Where(d => d.StatusId == ReportRowQueries.Success))
            .ToMuiGridAsync(query, q => q.OrderByDescending(o => o.DateCreated).ThenBy(o => o.ProductCode).ThenBy(o => o.TemplateNo));
    }

    public async Task<List<ReportVatSummaryV2>> GetDailySummaryXlsL(string companyCode, ReportQueryXlsx request)
    {
        // Filters on DateCreated, the same date that forms each summary row's day.
        var details = XlsxFilter(Documents(companyCode).Where(d => d.StatusId == ReportRowQueries.Success), request, byDocumentDate: false);
        return await DailySummaries(details).Search(request?.Search, new[] { nameof(ReportVatSummaryV2.ProductName), nameof(ReportVatSummaryV2.ProductCode) })
            .OrderBy(o => o.DateCreated).ThenBy(o => o.ProductCode).ThenBy(o => o.TemplateNo).ToListAsync();
    }

    public Task<MuiDataGridResponse<ReportJobTaskDaily>> GetReportDateDocuments(string companyCode, MuiDataGridQueryOption query)
    {
        // Lists successful and cancelled documents, each tagged with the data type "Base", using
        // the default daily order and the field aliases.
        return ReportRowQueries.DailyRows(db, Documents(companyCode).Issued(), "Base")
            .ToMuiGridAsync(query, ReportRowQueries.DefaultDailyOrder, ReportRowQueries.DailyAliases);
    }

    // Documents of one product and template created on the given day.
    public async Task<List<ReportJobTaskDaily>> GetProductDailyReportDateDocuments(string companyCode, string productCode, string templateNo, DateTime date)
    {
        // Only the day of date counts: the time of day is dropped, and the next midnight is the
        // exclusive end.
        var from = date.Date;
        var to = from.AddDays(1);
        var details = Documents(companyCode).Issued().Where(d => d.ProductCode == productCode && d.DateCreated >= from && d.DateCreated < to);
        // A blank templateNo keeps every template of the product.
        if (!string.IsNullOrWhiteSpace(templateNo)) details = details.Where(d => d.TemplateNo == templateNo);
        return await ReportRowQueries.DailyRows(db, details, "Base")
            .OrderBy(o => o.CreatedDate).ThenBy(o => o.DocumentNo).ToListAsync();
    }

    // Documents created on the day of dateCycle.
    public Task<MuiDataGridResponse<ReportJobTaskDaily>> GetReportDailyDetails(string companyCode, DateTime dateCycle, MuiDataGridQueryOption query)
    {
        var from = dateCycle.Date;
        var to = from.AddDays(1);
        var details = Documents(companyCode).Issued().Where(d => d.DateCreated >= from && d.DateCreated < to);
        return ReportRowQueries.DailyRows(db, details, "Base")
            .ToMuiGridAsync(query, q => q.OrderBy(o => o.CreatedDate).ThenBy(o => o.DocumentNo), ReportRowQueries.DailyAliases);
    }

    /// <summary>
    /// Every query in this class starts here, so company scoping is applied in one place.
    /// </summary>
    private IQueryable<JobTaskDetail> Documents(string companyCode) => db.JobTaskDetails.Where(d => d.CompanyCode == companyCode);

    /// <summary>
    /// Narrows details for the Xlsx exports. byDocumentDate chooses DateDocument or DateCreated for
    /// both date bounds.
    /// </summary>
    private static IQueryable<JobTaskDetail> XlsxFilter(IQueryable<JobTaskDetail> details, ReportQueryXlsx request, bool byDocumentDate)
    {
        // A null request applies no filter, so every document passed in is returned.
        if (request == null) return details;
        if (request.DateStart.HasValue)
        {
            var start = request.DateStart.Value;
            details = byDocumentDate ? details.Where(d => d.DateDocument >= start) : details.Where(d => d.DateCreated >= start);
        }
        if (request.DateEnd.HasValue)
        {
            // The end is inclusive for the caller, because EndExclusive makes a date-only end
            // cover that whole day.
            var end = ReportRowQueries.EndExclusive(request.DateEnd.Value);
            details = byDocumentDate ? details.Where(d => d.DateDocument < end) : details.Where(d => d.DateCreated < end);
        }
        // Blank product or template codes are ignored rather than matched against empty values.
        if (!string.IsNullOrWhiteSpace(request.ProductCode)) details = details.Where(d => d.ProductCode == request.ProductCode);
        if (!string.IsNullOrWhiteSpace(request.TemplateNo)) details = details.Where(d => d.TemplateNo == request.TemplateNo);
        return details;
    }

    // BranchNo is the 5-digit branch appended to an 18-character buyer tax number.
    private static IQueryable<ReportTaxViewModel> TaxRows(IQueryable<JobTaskDetail> details) =>
        details.Select(d => new ReportTaxViewModel
        {
            DocumentNo = d.DocumentNo,
            DocumentType = d.DocumentType,
            DateDocument = d.DateDocument,
            BuyerName = d.BuyerName,
            BuyerTaxNo = d.BuyerTaxNo,
            BranchNo = d.BuyerTaxNo != null && d.BuyerTaxNo.Length > 13 ? d.BuyerTaxNo.Substring(13) : "",
            Price = d.Price ?? 0,
            Vat = d.Vat ?? 0,
            Total = d.Total ?? 0
        });

    // One row per creation day, product and template.
    private IQueryable<ReportVatSummaryV2> DailySummaries(IQueryable<JobTaskDetail> details) =>
        from d in details
        join p in db.Products on new { d.ProductCode, d.TemplateNo } equals new { p.ProductCode, p.TemplateNo } into pp
        from p in pp.DefaultIfEmpty()
        group d by new { Day = d.DateCreated.Date, d.ProductCode, d.TemplateNo, p.ProductName } into g
        select new ReportVatSummaryV2
        {
            // The left join keeps documents with no product row, and ProductName is part of the
            // key. Null amounts add 0. For example, three documents of one product and template
            // created on the same day, at any times, fold into one row with TransactionQty 3.
            DateCreated = g.Key.Day,
            ProductCode = g.Key.ProductCode,
            TemplateNo = g.Key.TemplateNo,
            ProductName = g.Key.ProductName,
            TransactionQty = g.Count(),
            TotalPrice = g.Sum(x => x.Price ?? 0),
            TotalVat = g.Sum(x => x.Vat ?? 0),
            TotalAmount = g.Sum(x => x.Total ?? 0)
        };
}
