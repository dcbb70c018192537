/*
 * Reads and updates email delivery reports, both for a Syncfusion grid and for status updates.
 * Summary rows come from ReportRowQueries, and GridQuery applies the grid's filter, sort and
 * paging to them. The two UpdateEmailStatusReport overloads pick reports by eTax and document
 * number, optionally narrowed to one address. Both share one private update that writes status,
 * message and time to each report and saves once.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class EmailDeliveryReportRepository : Repository<EmailDeliveryReport>, IEmailDeliveryReportRepository
{
    public EmailDeliveryReportRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<ListWithIndexOf<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime recordDisplayLimit)
    {
        // A row without DateStart is checked against its DateCycle, so it stays when that date is
        // on or after recordDisplayLimit. A sort sent by the grid replaces the default order of
        // newest start, then document number.
        return ReportRowQueries.EmailSummaries(Db, companyCode)
            .Where(w => (w.DateStart ?? w.DateCycle) >= recordDisplayLimit)
            .ToSyncfusionGridAsync(adapterRequest, q => q.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo));
    }

    public Task<EmailDeliveryReport> GetReportByETaxNoAndDocumentNo(string eTaxNo, string documentNo, string emailAddress)
    {
        // One document sent to one address can leave several rows; the highest Id is taken as the
        // latest, and null comes back when none match.
        return DbSet.Where(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo && w.EmailAddress == emailAddress)
            .OrderByDescending(o => o.Id)
            .FirstOrDefaultAsync();
    }

    public async Task UpdateEmailStatusReport(string eTaxNo, string documentNo, string emailAddress, DeliveryStatus status, string message)
    {
        await UpdateAsync(DbSet.Where(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo && w.EmailAddress == emailAddress), status, message);
    }

    public async Task UpdateEmailStatusReport(string eTaxNo, string documentNo, DeliveryStatus status, string message)
    {
        // Without an address, the row of every recipient of that document gets the same status and
        // message.
        await UpdateAsync(DbSet.Where(w => w.EtaxNo == eTaxNo && w.DocumentNo == documentNo), status, message);
    }

    // A new queueing at the provider is a new send: it counts and restamps the send date.
    private async Task UpdateAsync(IQueryable<EmailDeliveryReport> reports, DeliveryStatus status, string message)
    {
        // The time is read once, so every row changed by this call gets the same DateModified and
        // DateSent.
        var now = ZonedDateTimeHelper.Now;
        // The matched rows are loaded, changed in place, and written together by the single
        // SaveChangesAsync below; with no match the loop does nothing.
        foreach (var report in await reports.ToListAsync())
        {
            report.StatusId = (int)status;
            report.Message = message;
            report.DateModified = now;
            if (status == DeliveryStatus.QueuedAtEmailProvider)
            {
                report.SendCount++;
                report.DateSent = now;
            }
        }
        await Db.SaveChangesAsync();
    }
}
