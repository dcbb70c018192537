/*
 * Serves the Revenue Department transfer list to MUI data grids, in the older and the V2 row
 * shapes, and builds the rows for an Excel summary. Every method starts from
 * TransferRepository.Reports. Rows are therefore limited to documents with an RD status other than
 * Skip and come newest first.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class TransferV2Repository : ITransferV2Repository
{
    private readonly ValdaRiaDbContext db;

    public TransferV2Repository(ValdaRiaDbContext context)
    {
        db = context;
    }

    public Task<MuiDataGridResponse<TransferDeliveryReport>> GetTransferReports(string companyCode, MuiDataGridQueryOption query) =>
        TransferRepository.Reports(db, companyCode).ToMuiGridAsync<TransferDeliveryReport>(query);

    public Task<MuiDataGridResponse<TransferDeliveryReportV2>> GetTransferReportsV2(string companyCode, MuiDataGridQueryOption query) =>
        TransferRepository.Reports(db, companyCode).ToMuiGridAsync(query);

    // Filtered by issue date (whole days), product, template and a search over number and buyer.
    public Task<List<TransferDeliveryReportV2>> GetTransferReportSummaryXlsx(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken)
    {
        // The document filters are built separately, then applied to the report rows by matching
        // EtaxNo and DocumentNo. The report projection does not set product or template.
        var details = db.JobTaskDetails.AsNoTracking().Where(d => d.CompanyCode == companyCode);
        if (request != null)
        {
            if (request.DateStart.HasValue)
            {
                var start = request.DateStart.Value.Date;
                details = details.Where(d => d.DateDocument >= start);
            }
            if (request.DateEnd.HasValue)
            {
                // The end date covers its whole day through the exclusive bound of the next
                // midnight.
                var end = request.DateEnd.Value.Date.AddDays(1);
                details = details.Where(d => d.DateDocument < end);
            }
            if (!string.IsNullOrWhiteSpace(request.ProductCode)) details = details.Where(d => d.ProductCode == request.ProductCode);
            if (!string.IsNullOrWhiteSpace(request.TemplateNo)) details = details.Where(d => d.TemplateNo == request.TemplateNo);
        }
        var rows = TransferRepository.Reports(db, companyCode)
            .Where(r => details.Any(d => d.EtaxNo == r.EtaxNo && d.DocumentNo == r.DocumentNo));
        // The search applies only when text is given, and runs over the projected report fields.
        if (!string.IsNullOrWhiteSpace(request?.Search))
        {
            rows = rows.Search(request.Search, new[] { nameof(TransferDeliveryReportV2.DocumentNo), nameof(TransferDeliveryReportV2.BuyerName), nameof(TransferDeliveryReportV2.BuyerNo) });
        }
        return rows.ToListAsync(cancellationToken);
    }
}
