/*
 * Lists documents sent to the Revenue Department for a company, either paged or through a
 * Syncfusion grid, and makes conversation ids. Reports is the shared query, also used by
 * TransferV2Repository. It left-joins each document to its job by EtaxNo and takes the latest RD
 * report by ConversationId. Both listing methods expose its TransferDeliveryReportV2 rows as
 * TransferDeliveryReport.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class TransferRepository : ITransferRepository
{
    private readonly ValdaRiaDbContext db;

    public TransferRepository(ValdaRiaDbContext context)
    {
        db = context;
    }

    // Documents of the company handed to the Revenue Department (an RD status other than Skip),
    // newest first. ProcessDate is the latest RD report's sending date, else the document's creation.
    internal static IQueryable<TransferDeliveryReportV2> Reports(ValdaRiaDbContext db, string companyCode) =>
        from d in db.JobTaskDetails.AsNoTracking()
        join t in db.JobTasks on d.EtaxNo equals t.EtaxNo into ts
        from t in ts.DefaultIfEmpty()
        where d.CompanyCode == companyCode && d.RdstatusId != null && d.RdstatusId != (int)TransferRdStatus.Skip
        orderby d.DateCreated descending, d.DocumentNo
        select new TransferDeliveryReportV2
        {
            // Without a matching job, DateCycle falls back from the job's cycle date to the job's
            // creation date, then to the document's creation date.
            EtaxNo = d.EtaxNo,
            DateCycle = t.DateCycle ?? (DateTime?)t.DateCreated ?? d.DateCreated,
            DataFileName = t.DataFileName,
            ProcessDate = db.RdDeliveryReports.Where(r => r.ConversationId == d.ConversationId && d.ConversationId != null)
                .OrderByDescending(r => r.DateSent).Select(r => r.DateSent).FirstOrDefault() ?? d.DateCreated,
            DocumentType = d.DocumentType,
            DocumentNo = d.DocumentNo,
            IssueDate = d.DateDocument,
            BuyerNo = d.BuyerNo,
            BuyerName = d.BuyerName,
            Price = d.Price,
            Vat = d.Vat,
            Total = d.Total,
            RDStatus = d.RdstatusId.Value.ToString()
        };

    // The seller's 13-digit tax id, the time and a random part: unique per document.
    public string GenerateConversationId(string taxId)
    {
        // Keeps only letters and digits, at most the first 13, so " 0105-123 " becomes "0105123".
        // A null id gives an empty prefix, and the id then starts with the dash.
        var seller = new string((taxId ?? "").Trim().Where(char.IsLetterOrDigit).Take(13).ToArray());
        return $"{seller}-{ZonedDateTime.ZonedDateTimeHelper.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
    }

    public async Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, PagingViewModel paging)
    {
        IQueryable<TransferDeliveryReport> query = Reports(db, companyCode);
        // The count is taken before paging, so it is the total number of matching documents, not
        // the size of the page.
        var count = await query.CountAsync();
        if (paging != null && paging.PageSize > 0)
        {
            // Pages are 1-based and any page below 1 reads the first page; page 3 with size 20
            // skips 40 rows. A null paging or a size of 0 or less returns every row.
            query = query.Skip(Math.Max(paging.Page - 1, 0) * paging.PageSize).Take(paging.PageSize);
        }
        return new ListWithIndexOf<TransferDeliveryReport> { Result = await query.ToListAsync(), Count = count };
    }

    public Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, SyncfusionDataAdapterRequest adapterRequest) =>
        Reports(db, companyCode).ToSyncfusionGridAsync<TransferDeliveryReport>(adapterRequest);
}
