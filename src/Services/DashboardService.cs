/*
 * Builds dashboard figures for one company by parsing a text date range, calling a
 * stored-procedure repository and folding the returned rows into summary DTOs. The email, SMS,
 * metric and transfer methods share ParseStringToDate and return null, without querying, when
 * either date fails it. The status methods sum Count over rows whose StatusId falls in a fixed set
 * per bucket. GetTransactionAsync takes a year instead of a range and spreads the counts into
 * twelve monthly slots per document type.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels.Dashboard;
using valdaRia.Domain.Core.Enums;

namespace valdaRia.Core.Application.Services;

public class DashboardService : IDashboardService
{
    private readonly IStoreProcedureRepository _storeProcedureRepository;

    public DashboardService(IStoreProcedureRepository storeProcedureRepository)
    {
        _storeProcedureRepository = storeProcedureRepository;
    }

    /// <summary>
    /// dateField is passed through to the repository unchanged, along with the two parsed bounds.
    /// </summary>
    public async Task<DashboardDeliveryStatusCountDto?> GetEmailCountAsync(string companyCode, string dateStart,
        string dateEnd, string dateField, CancellationToken cancellationToken)
    {
        var dates = ParseStringToDate(dateStart, dateEnd);
        // Null means at least one bound was unparseable or equal to MinValue, so callers get null
        // rather than a zero count.
        if (dates is null)
        {
            return null;
        }

        var statuses = await _storeProcedureRepository.GetDashboardEmailCountAsync(
            companyCode, dates.Value.from, dates.Value.to, dateField, cancellationToken);

        // Rows are summed rather than picked, so several rows with the same StatusId add up. A
        // status missing from the result gives 0, and rows with any other status count toward
        // neither total.
        var failed = statuses.Where(it => it.StatusId == (int)DeliveryStatus.Failed).Sum(it => it.Count);
        var success = statuses.Where(it => it.StatusId == (int)DeliveryStatus.Delivered).Sum(it => it.Count);

        return new DashboardDeliveryStatusCountDto { Success = success, Failed = failed };
    }

    /// <summary>
    /// Once both dates parse, the repository's metric is returned as is.
    /// </summary>
    public async Task<DashboardMetric?> GetMetricAsync(string companyCode, string dateStart,
        string dateEnd, string dateField, CancellationToken cancellationToken)
    {
        var dates = ParseStringToDate(dateStart, dateEnd);
        if (dates is null)
        {
            return null;
        }

        return await _storeProcedureRepository.GetDashboardMetricAsync(
            companyCode, dates.Value.from, dates.Value.to, dateField, cancellationToken);
    }

    public async Task<DashboardDeliveryStatusCountDto?> GetSmsCountAsync(string companyCode, string dateStart,
        string dateEnd, string dateField, CancellationToken cancellationToken)
    {
        var dates = ParseStringToDate(dateStart, dateEnd);
        if (dates is null)
        {
            return null;
        }

        var statuses = await _storeProcedureRepository.GetDashboardSmsCountAsync(
            companyCode, dates.Value.from, dates.Value.to, dateField, cancellationToken);

        // The SMS buckets match literal ids rather than enum members, and rows with every other id
        // are left out of both totals.
        var failed = statuses.Where(it => it.StatusId == 9203).Sum(it => it.Count);
        var success = statuses.Where(it => it.StatusId == 9999).Sum(it => it.Count);

        return new DashboardDeliveryStatusCountDto { Success = success, Failed = failed };
    }

    public async Task<Dictionary<string, int[]>> GetTransactionAsync(string companyCode, int year, string types,
        string dateField, CancellationToken cancellationToken)
    {
        var transactions = await _storeProcedureRepository.GetDashboardTransactionsAsync(companyCode, year, types,
            dateField, cancellationToken);
        // Every key starts with a zeroed 12-slot array, so the result always holds these eleven
        // keys, even when the query returns no rows. Document types not listed here are dropped.
        var transactionMap = new Dictionary<string, int[]> {
            { "380", new int[12] },
            { "388", new int[12] },
            { "80", new int[12] },
            { "81", new int[12] },
            { "T01", new int[12] },
            { "T02", new int[12] },
            { "T03", new int[12] },
            { "T04", new int[12] },
            { "T05", new int[12] },
            { "T06", new int[12] },
            { "T07", new int[12] },
        };

        foreach (var dashboardTransaction in transactions)
        {
            if (transactionMap.TryGetValue(dashboardTransaction.DocumentType, out var monthlyCounts))
            {
                // Assigns rather than adds, so a second row for the same type and month replaces
                // the first. Month 1 maps to index 0; for example, a March row (Month 3) lands in
                // slot 2. A Month outside 1 to 12 throws IndexOutOfRangeException.
                monthlyCounts[dashboardTransaction.Month - 1] = dashboardTransaction.Count;
            }
        }

        return transactionMap;
    }

    /// <summary>
    /// Rows are sorted into four buckets by StatusId, and ids matched by none of them are not
    /// counted anywhere.
    /// </summary>
    public async Task<DashboardRdStatusCountDto?> GetTransferRdAsync(string companyCode, string dateStart,
        string dateEnd, string dateField, CancellationToken cancellationToken)
    {
        var dates = ParseStringToDate(dateStart, dateEnd);
        if (dates is null)
        {
            return null;
        }

        var statuses = await _storeProcedureRepository.GetDashboardTransferRdAsync(
            companyCode, dates.Value.from, dates.Value.to, dateField, cancellationToken);

        // Failed covers fifteen literal ids. Each bucket below applies its own filter, so a row is
        // counted in every bucket whose condition matches its id.
        var failed = statuses.Where(it =>
                it.StatusId == 4004 ||
                it.StatusId == 4008 ||
                it.StatusId == 9100 ||
                it.StatusId == 9101 ||
                it.StatusId == 9102 ||
                it.StatusId == 9103 ||
                it.StatusId == 9104 ||
                it.StatusId == 9105 ||
                it.StatusId == 9106 ||
                it.StatusId == 9401 ||
                it.StatusId == 9107 ||
                it.StatusId == 9201 ||
                it.StatusId == 9202 ||
                it.StatusId == 9203 ||
                it.StatusId == 9204)
            .Sum(it => it.Count);

        var success = statuses.Where(it =>
                it.StatusId == (int)TransferRdStatus.Accepted ||
                it.StatusId == (int)JobStatus.Success)
            .Sum(it => it.Count);

        var pending = statuses.Where(it => it.StatusId == (int)TransferRdStatus.Waiting || it.StatusId == (int)TransferRdStatus.Acknowledged)
            .Sum(it => it.Count);

        // Scheduled rows are the ones the repository reports with StatusId -1.
        var scheduled = statuses.Where(it => it.StatusId == -1)
            .Sum(it => it.Count);

        return new DashboardRdStatusCountDto
        {
            Success = success,
            Failed = failed,
            Pending = pending,
            Scheduled = scheduled,
        };
    }

    /// <summary>
    /// Both bounds must parse under the current culture and must not equal DateTime.MinValue, so an
    /// input such as 0001-01-01 is rejected in the same way as unreadable text.
    /// </summary>
    private static (DateTime from, DateTime to)? ParseStringToDate(string dateStart, string dateEnd)
    {
        if(!DateTime.TryParse(dateStart, out var dateFrom) || dateFrom == DateTime.MinValue) return null;
        if(!DateTime.TryParse(dateEnd, out var dateTo) || dateTo == DateTime.MinValue) return null;

        return (dateFrom, dateTo);
    }
}
