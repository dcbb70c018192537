/*
 * Builds sales-VAT views by joining job tasks to their job task details on EtaxNo and keeping only
 * details with the Success status. Detail rows are paged straight from that join. Summaries come
 * from the private ReportVats grouping, which both the grid and the single job-order lookup reuse,
 * so their totals agree. Grid results go through ToSyncfusionGridAsync together with an ordering
 * supplied here.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// V1 daily sales-VAT reports: one ReportVat per job order (product and template), computed from
// its successful documents.
public class ReportRepository : Repository<ReportVat>, IReportRepository
{
    public ReportRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// A job task with several successful details yields one row per detail, and failed or
    /// cancelled details are left out.
    /// </summary>
    public Task<ListWithIndexOf<ReportVatDetail>> GetReportVatDetail(string companyCode, string jobOrderNo, SyncfusionDataAdapterRequest adapterRequest)
    {
        var query = from j in Db.JobTasks
                    join d in Db.JobTaskDetails on j.EtaxNo equals d.EtaxNo
                    where j.CompanyCode == companyCode && j.JobOrderNo == jobOrderNo && d.StatusId == ReportRowQueries.Success
                    select new ReportVatDetail
                    {
                        CompanyCode = d.CompanyCode,
                        JobOrderNo = j.JobOrderNo,
                        EtaxNo = d.EtaxNo,
                        DocumentNo = d.DocumentNo,
                        DocumentType = d.DocumentType,
                        DateDocument = d.DateDocument,
                        BuyerTaxNo = d.BuyerTaxNo,
                        BuyerName = d.BuyerName,
                        Price = d.Price,
                        Vat = d.Vat,
                        Total = d.Total,
                        DateCreated = d.DateCreated
                    };
        // Hands DateCreated, then DocumentNo, to the grid helper as the ordering.
        return query.ToSyncfusionGridAsync(adapterRequest, q => q.OrderBy(o => o.DateCreated).ThenBy(o => o.DocumentNo));
    }

    public Task<ListWithIndexOf<ReportVatSummary>> GetReportVatSummaries(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
    {
        // ReportFileName is set to null for every row.
        var query = ReportVats(companyCode).Select(r => new ReportVatSummary
        {
            CompanyCode = r.CompanyCode,
            JobOrderNo = r.JobOrderNo,
            ProductCode = r.ProductCode,
            TemplateNo = r.TemplateNo,
            ProductName = r.ProductName,
            DateCycle = r.DateCycle,
            TransactionQty = r.TransactionQty,
            TotalPrice = r.TotalPrice,
            TotalVat = r.TotalVat,
            TotalAmount = r.TotalAmount,
            DateCreated = r.DateCreated,
            ReportFileName = null
        });
        return query.ToSyncfusionGridAsync(adapterRequest, q => q.OrderByDescending(o => o.DateCycle).ThenBy(o => o.JobOrderNo));
    }

    public Task<ReportVat> GetReportVatSummary(string companyCode, string jobOrderNo)
    {
        // Returns null when the company has no successful documents under that job order. The
        // grouping key also holds product, template and name, so a job order spanning several of
        // these gives several rows, and only the first one the database returns is used.
        return ReportVats(companyCode).Where(w => w.JobOrderNo == jobOrderNo).FirstOrDefaultAsync();
    }

    // DateCycle is the day of the job order's cycle (midnight); DateCreated when its last job finished.
    private IQueryable<ReportVat> ReportVats(string companyCode) =>
        from j in Db.JobTasks
        join d in Db.JobTaskDetails on j.EtaxNo equals d.EtaxNo
        join p in Db.Products on new { j.ProductCode, j.TemplateNo } equals new { p.ProductCode, p.TemplateNo } into pp
        from p in pp.DefaultIfEmpty()
        where j.CompanyCode == companyCode && j.JobOrderNo != null && d.StatusId == ReportRowQueries.Success
        group new { j, d } by new { j.CompanyCode, j.JobOrderNo, j.ProductCode, j.TemplateNo, p.ProductName } into g
        select new ReportVat
        {
            // A null Price, Vat or Total adds 0, and TransactionQty counts the successful details:
            // prices 100, 250 and null give TransactionQty 3 and TotalPrice 350. The left join
            // keeps jobs whose product row is missing, with a null ProductName in the key.
            CompanyCode = g.Key.CompanyCode,
            JobOrderNo = g.Key.JobOrderNo,
            ProductCode = g.Key.ProductCode,
            TemplateNo = g.Key.TemplateNo,
            ProductName = g.Key.ProductName,
            DateCycle = g.Min(x => (x.j.DateCycle ?? x.j.DateCreated).Date),
            TransactionQty = g.Count(),
            TotalPrice = g.Sum(x => x.d.Price ?? 0),
            TotalVat = g.Sum(x => x.d.Vat ?? 0),
            TotalAmount = g.Sum(x => x.d.Total ?? 0),
            DateCreated = g.Max(x => x.j.DateCompleted ?? x.j.DateCreated)
        };
}
