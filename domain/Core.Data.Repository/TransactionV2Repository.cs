/*
 * Computes counts of a company's documents for dashboards: by SMS status, by email status and by
 * Revenue Department status. It also gives a plain count of issued documents in a date range. The
 * status counts start from Documents, which applies the MUI grid filter. The SMS and email counts
 * reduce each document to a pair of document status and delivery status, which Count buckets into
 * totals in memory.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

// Counts of a company's documents (filtered by the grid query on JobTaskDetail fields) by their
// latest delivery status; a cancelled document counts as Cancel.
public class TransactionV2Repository : ITransactionV2Repository
{
    private readonly ValdaRiaDbContext db;

    public TransactionV2Repository(ValdaRiaDbContext context)
    {
        db = context;
    }

    public async Task<TransactionCountDto> GetDocumentBySmsCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken)
    {
        // For each document, a correlated subquery takes the status of its latest SMS report by
        // DateSent, with the higher Id breaking ties. Documents without any SMS report are
        // dropped, so they add nothing to Total.
        var rows = await Documents(companyCode, query)
            .Select(d => new
            {
                d.StatusId,
                SmsStatusId = db.SmsdeliveryReports.Where(s => s.EtaxNo == d.EtaxNo && s.DocumentNo == d.DocumentNo)
                    .OrderByDescending(s => s.DateSent).ThenByDescending(s => s.Id).Select(s => (int?)s.StatusId).FirstOrDefault()
            })
            .Where(x => x.SmsStatusId != null)
            .ToListAsync(cancellationToken);
        return Count(rows.Select(r => (r.StatusId, r.SmsStatusId.Value)));
    }

    public async Task<TransactionCountDto> GetDocumentByEmailCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken)
    {
        // Email status is read from the document itself, so documents with a null EmailStatusId
        // are left out.
        var rows = await Documents(companyCode, query)
            .Where(d => d.EmailStatusId != null)
            .GroupBy(d => new { d.StatusId, EmailStatusId = d.EmailStatusId.Value })
            .Select(g => new { g.Key.StatusId, g.Key.EmailStatusId, Count = g.Count() })
            .ToListAsync(cancellationToken);
        // The database returns one row per status pair with its count. Repeat expands each row
        // back into that many pairs so Count can tally them one by one; a group of 3 adds 3 to
        // Total.
        return Count(rows.SelectMany(r => Enumerable.Repeat((r.StatusId, r.EmailStatusId), r.Count)));
    }

    // Success = accepted, Rejected = rejected or failed, Pending = waiting, acknowledged or
    // reprocessing, Scheduled = a successful document not sent yet.
    public async Task<TransactionRdStatusCountDto> GetDocumentByRdStatusCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken)
    {
        // Grouping by both statuses lets the buckets below be summed in memory from a few rows.
        var rows = await Documents(companyCode, query)
            .GroupBy(d => new { d.StatusId, d.RdstatusId })
            .Select(g => new { g.Key.StatusId, g.Key.RdstatusId, Count = g.Count() })
            .ToListAsync(cancellationToken);

        var result = new TransactionRdStatusCountDto
        {
            Success = rows.Where(r => r.RdstatusId == (int)TransferRdStatus.Accepted).Sum(r => r.Count),
            Rejected = rows.Where(r => r.RdstatusId is (int)TransferRdStatus.Rejected or (int)TransferRdStatus.Failed).Sum(r => r.Count),
            Pending = rows.Where(r => r.RdstatusId is (int)TransferRdStatus.Waiting or (int)TransferRdStatus.Acknowledged or (int)TransferRdStatus.ReProcess).Sum(r => r.Count),
            Scheduled = rows.Where(r => r.RdstatusId == null && r.StatusId == ReportRowQueries.Success).Sum(r => r.Count)
        };
        // Total is the sum of the four buckets, not the number of documents the query matched.
        // Rows with an RD status outside these lists, and unsent documents not in the success
        // state, are counted nowhere.
        result.Total = result.Success + result.Rejected + result.Pending + result.Scheduled;
        return result;
    }

    // Issued documents created between the two dates (each may be empty; an end date covers its whole day).
    public async Task<int> GetTransactionCountByCompany(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var details = db.JobTaskDetails.Issued().Where(d => d.CompanyCode == companyCode);
        // A date that is empty or fails to parse is ignored, so that side of the range stays open.
        if (TryParseDate(dateStart, out var start)) details = details.Where(d => d.DateCreated >= start);
        if (TryParseDate(dateEnd, out var end))
        {
            var to = ReportRowQueries.EndExclusive(end);
            details = details.Where(d => d.DateCreated < to);
        }
        return await details.CountAsync(cancellationToken);
    }

    private IQueryable<JobTaskDetail> Documents(string companyCode, MuiDataGridQueryOption query) =>
        db.JobTaskDetails.Where(d => d.CompanyCode == companyCode).WhereMui(query);

    /// <summary>
    /// Cancel takes precedence over any delivery status. Otherwise 9999 is Success, 9100 up to but
    /// not including Canceled is Error, and everything else, lower codes included, is Queuing.
    /// </summary>
    private static TransactionCountDto Count(IEnumerable<(int DocumentStatus, int DeliveryStatus)> rows)
    {
        var result = new TransactionCountDto();
        foreach (var (documentStatus, deliveryStatus) in rows)
        {
            result.Total++;
            if (documentStatus == ReportRowQueries.Canceled) result.Cancel++;
            else if (deliveryStatus == 9999) result.Success++;
            else if (deliveryStatus >= 9100 && deliveryStatus < ReportRowQueries.Canceled) result.Error++;
            else result.Queuing++;
        }
        return result;
    }

    private static bool TryParseDate(string value, out DateTime date)
    {
        date = default;
        // Invariant culture is tried first, so an ISO-style value parses the same on every server;
        // the current culture is the fallback for local formats.
        return !string.IsNullOrWhiteSpace(value)
            && (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || DateTime.TryParse(value, out date));
    }
}
