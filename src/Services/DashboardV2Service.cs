/*
 * Builds per-company dashboard figures for an inclusive range of days from job task details and
 * the SMS, email and RD delivery report tables. Each date-scoped method first calls
 * ParseStringToDate and returns null when either date is rejected, so callers can tell bad input
 * apart from an empty result. The delivery methods join report rows to successful job tasks in
 * scope, load them into memory, keep only the latest row per document or conversation by DateSent,
 * and then tally by status. The injected DbContext is the only shared state, and the methods can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using Microsoft.EntityFrameworkCore;
using valdaRia.Core.Domain.Core.Dtos.BackOffice;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// Dashboard usage statistics V2, scoped per company and date range.
/// </summary>
public class DashboardV2Service : IDashboardV2Service
{
    /// <summary>
    /// Shared by every query in this class; the service never disposes it, so its lifetime belongs
    /// to whoever supplies it.
    /// </summary>
    private readonly ValdaRiaDbContext _dbContext;

    public DashboardV2Service(ValdaRiaDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DashboardDocumentCountDto?> GetDocumentCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var parsedDate = ParseStringToDate(dateStart, dateEnd);
        if (parsedDate == null) return null;

        // GroupBy on a constant folds every matching row into one group, so all five counts come
        // from a single query. Statuses that match none of the four filters still add to Total, so
        // the parts need not sum to it. Failed includes RejectedByRd but excludes Canceled, and
        // Pending includes both 1001 and 1006.
        var result = await _dbContext.JobTaskDetails
            .Where(x => x.CompanyCode == companyCode
                        && x.DateCreated >= parsedDate.Value.startDate
                        && x.DateCreated < parsedDate.Value.endDate)
            .GroupBy(_ => 1)
            .Select(g => new DashboardDocumentCountDto
            {
                Total = g.Count(),
                Success = g.Count(x => x.StatusId == (int)JobStatus.Success),
                Failed = g.Count(x => x.StatusId >= (int)JobStatus.RejectedByRd && x.StatusId < (int)JobStatus.Canceled),
                Pending = g.Count(x => x.StatusId >= 1001 && x.StatusId <= 1006),
                Cancel = g.Count(x => x.StatusId == (int)JobStatus.Canceled),
            })
            .FirstOrDefaultAsync(cancellationToken);

        // With no matching rows there is no group, so FirstOrDefaultAsync gives null and the
        // result falls back to a DTO holding default counts.
        return result ?? new DashboardDocumentCountDto();
    }

    public async Task<DashboardCountDto?> GetSmsCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var parsedDate = ParseStringToDate(dateStart, dateEnd);
        if (parsedDate == null) return null;

        // SMS status rows live in SmsdeliveryReports.
        // The JOIN to JobTaskDetails scope-filters via EtaxNo+DocumentNo to successful
        // documents of this company in the date window.
        var allData = await _dbContext.SmsdeliveryReports
            .Join(_dbContext.JobTaskDetails
                    .Where(jtd => jtd.CompanyCode == companyCode
                        && jtd.StatusId == (int)JobStatus.Success
                        && jtd.DateCreated >= parsedDate.Value.startDate
                        && jtd.DateCreated < parsedDate.Value.endDate),
                sms => new { sms.EtaxNo, sms.DocumentNo },
                jtd => new { jtd.EtaxNo, jtd.DocumentNo },
                (sms, jtd) => sms)
            .Select(x => new { x.EtaxNo, x.DocumentNo, x.StatusId, x.DateSent })
            .ToListAsync(cancellationToken);

        // Dedup in memory: one row per document, keeping the latest status.
        var grouped = allData
            .GroupBy(x => new { x.EtaxNo, x.DocumentNo })
            .Select(g => g.OrderByDescending(x => x.DateSent).First())
            .GroupBy(x => x.StatusId)
            .Select(g => new StatusCountResult
            {
                StatusId = g.Key,
                Count = g.Count()
            })
            .ToList();

        // Total counts every deduplicated document, including those whose latest status fits no
        // bucket. Queuing takes every status up to and including 2003. For example, document A
        // with latest status 9999 and document B with latest status 9203 give Total 2, Success 1,
        // Error 1, Queuing 0.
        return new DashboardCountDto
        {
            Total = grouped.Sum(x => x.Count),
            Success = grouped.Where(x => x.StatusId == 9999).Sum(x => x.Count),
            Queuing = grouped.Where(x => x.StatusId <= 2003).Sum(x => x.Count),
            Error = grouped.Where(x => x.StatusId == 9203).Sum(x => x.Count),
            Cancel = grouped.Where(x => x.StatusId == 9990).Sum(x => x.Count),
        };
    }

    /// <summary>
    /// Same join and dedup as GetSmsCount, but Success, Queuing and Error map to single
    /// DeliveryStatus values, while Cancel still matches the literal 9990.
    /// </summary>
    public async Task<DashboardCountDto?> GetEmailCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var parsedDate = ParseStringToDate(dateStart, dateEnd);
        if (parsedDate == null) return null;

        var allData = await _dbContext.EmailDeliveryReports
            .Join(_dbContext.JobTaskDetails
                    .Where(jtd =>
                        jtd.CompanyCode == companyCode
                        && jtd.StatusId == (int)JobStatus.Success
                        && jtd.DateCreated >= parsedDate.Value.startDate
                        && jtd.DateCreated < parsedDate.Value.endDate),
                edr => new { edr.EtaxNo, edr.DocumentNo },
                jtd => new { jtd.EtaxNo, jtd.DocumentNo },
                (edr, jtd) => edr)
            .Select(x => new { x.EtaxNo, x.DocumentNo, x.StatusId, x.DateSent })
            .ToListAsync(cancellationToken);

        // Mirrors SMS/RD dedup: one row per document wins on the latest status.
        var grouped = allData
            .GroupBy(x => new { x.EtaxNo, x.DocumentNo })
            .Select(g => g.OrderByDescending(x => x.DateSent).First())
            .GroupBy(x => x.StatusId)
            .Select(g => new StatusCountResult
            {
                StatusId = g.Key,
                Count = g.Count()
            })
            .ToList();

        // A document whose latest status is not one of these four values adds only to Total.
        return new DashboardCountDto
        {
            Total = grouped.Sum(x => x.Count),
            Success = grouped.Where(x => x.StatusId == (int)DeliveryStatus.Delivered).Sum(x => x.Count),
            Queuing = grouped.Where(x => x.StatusId == (int)DeliveryStatus.QueuedAtEmailProvider).Sum(x => x.Count),
            Error = grouped.Where(x => x.StatusId == (int)DeliveryStatus.Failed).Sum(x => x.Count),
            Cancel = grouped.Where(x => x.StatusId == 9990).Sum(x => x.Count),
        };
    }

    public async Task<DashboardRdStatusDto?> GetRdStatusCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var parsedDate = ParseStringToDate(dateStart, dateEnd);
        if (parsedDate == null) return null;

        // Document types that go through RD intake.
        var documentTypes = new[] { "380", "388", "80", "81", "T01", "T02", "T03", "T04", "T05" };

        // Scheduled = count of 9999-success documents in scope that never entered
        // the RD pipeline (RdstatusId IS NULL).
        var scheduledCount = await _dbContext.JobTaskDetails
            .CountAsync(x => x.CompanyCode == companyCode
                              && x.StatusId == (int)JobStatus.Success
                              && x.RdstatusId == null
                              && documentTypes.Contains(x.DocumentType)
                              && x.DateCreated >= parsedDate.Value.startDate
                              && x.DateCreated < parsedDate.Value.endDate,
                cancellationToken);

        // JOIN ensures every report row belongs to a JTD in this company
        // within the current date window and document-type set.
        var allData = await _dbContext.JobTaskDetails
            .Where(x => x.CompanyCode == companyCode
                         && x.StatusId == (int)JobStatus.Success
                         && documentTypes.Contains(x.DocumentType)
                         && x.DateCreated >= parsedDate.Value.startDate
                         && x.DateCreated < parsedDate.Value.endDate)
            .Join(_dbContext.RdDeliveryReports
                    .Where(rd => rd.DateSent >= parsedDate.Value.startDate
                                 && rd.DateSent < parsedDate.Value.endDate),
                jtd => jtd.ConversationId,
                rd => rd.ConversationId,
                (jtd, rd) => new { rd.ConversationId, rd.StatusId, rd.DateSent })
            .Select(x => new { x.ConversationId, x.StatusId, x.DateSent })
            .ToListAsync(cancellationToken);

        // Dedup-by-ConversationId keeping latest status per intake event.
        var grouped = allData
            .GroupBy(x => x.ConversationId)
            .Select(g => g.OrderByDescending(x => x.DateSent).First())
            .GroupBy(x => x.StatusId)
            .Select(g => new { StatusId = g.Key, Count = g.Count() })
            .ToList();

        // There is no Total here. Statuses other than the four TransferRdStatus values are
        // dropped, and Pending adds Waiting and Acknowledged together.
        return new DashboardRdStatusDto
        {
            Success = grouped.Where(x => x.StatusId == (int)TransferRdStatus.Accepted).Sum(x => x.Count),
            Rejected = grouped.Where(x => x.StatusId == (int)TransferRdStatus.Rejected).Sum(x => x.Count),
            Pending = grouped.Where(x => x.StatusId == (int)TransferRdStatus.Waiting || x.StatusId == (int)TransferRdStatus.Acknowledged).Sum(x => x.Count),
            Scheduled = scheduledCount,
        };
    }

    public async Task<List<DashboardErrDocumentDto>?> GetCreateDocumentError(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken)
    {
        var parsedDate = ParseStringToDate(dateStart, dateEnd);
        if (parsedDate == null) return null;

        // Both bounds are exclusive, so 9000 and 9990 themselves are not listed. The list is
        // newest first and not paged; when no rows match, the result is an empty list rather than
        // null.
        return await _dbContext.JobTaskDetails
            .Where(x => x.CompanyCode == companyCode
                        && x.StatusId > 9000
                        && x.StatusId < 9990
                        && x.DateCreated >= parsedDate.Value.startDate
                        && x.DateCreated < parsedDate.Value.endDate)
            .OrderByDescending(x => x.DateCreated)
            .Select(x => new DashboardErrDocumentDto
            {
                DocumentNo = x.DocumentNo,
                DocumentType = x.DocumentType,
                SellerName = x.SellerName,
                DateCreated = x.DateCreated,
                ErrorMessage = x.ErrorMessage,
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<List<CompanyDetailsDto>> GetCompanyDetailsAsync(CancellationToken cancellationToken)
    {
        // Has no company or date filter and returns every company row. AsNoTracking avoids change
        // tracking for this read-only projection.
        return await _dbContext.Companies
            .AsNoTracking()
            .Select(x => new CompanyDetailsDto
            {
                CompanyCode = x.CompanyCode,
                CompanyName = x.CompanyName,
                CompanySymbol = x.CompanySymbol,
                IsActive = x.IsActive,
                DateCreated = x.DateCreated,
                TaxId = x.TaxId,
                CertificateCustomerCode = x.CertificateCustomerCode,
                RefClientId = x.RefClientId,
                CustomerCode = x.CustomerCode
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Turns the two strings into a half-open window [start midnight, midnight after the end day),
    /// which the queries use as &gt;= start and &lt; end. For example, day 5 and day 7 at 15:00 of
    /// the same month give midnight of day 5 to midnight of day 8, so the whole of day 7 is
    /// included.
    /// </summary>
    private static (DateTime startDate, DateTime endDate)? ParseStringToDate(string dateStart, string dateEnd)
    {
        // TryParse uses the current culture's formats, so the same text can parse differently on
        // another host. A value that parses to DateTime.MinValue is rejected as if it had failed
        // to parse.
        if (!DateTime.TryParse(dateStart, out var dateFrom) || dateFrom == DateTime.MinValue)
            return null;

        if (!DateTime.TryParse(dateEnd, out var dateTo) || dateTo == DateTime.MinValue)
            return null;

        var startDate = dateFrom.Date;
        // If the end day is earlier than the start day, end is at or before start, so every query
        // matches nothing and returns zero counts rather than null.
        var endDate = dateTo.Date.AddDays(1);
        return (startDate, endDate);
    }
}
