/*
 * Contract for a company's dashboard figures: e-mail and SMS delivery-status counts, RD
 * transfer-status counts and metrics over a date range, and a yearly transaction series. Dates
 * arrive as strings, together with a dateField string.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IDashboardService
{
    Task<DashboardDeliveryStatusCountDto> GetEmailCountAsync(string companyCode, string dateStart, string dateEnd, string dateField, CancellationToken cancellationToken);
    Task<DashboardMetric> GetMetricAsync(string companyCode, string dateStart, string dateEnd, string dateField, CancellationToken cancellationToken);
    Task<DashboardDeliveryStatusCountDto> GetSmsCountAsync(string companyCode, string dateStart, string dateEnd, string dateField, CancellationToken cancellationToken);
    /// <summary>
    /// Keyed by string, with an int array per key for the given year; types arrives as a single
    /// string.
    /// </summary>
    Task<Dictionary<string, int[]>> GetTransactionAsync(string companyCode, int year, string types, string dateField, CancellationToken cancellationToken);
    Task<DashboardRdStatusCountDto> GetTransferRdAsync(string companyCode, string dateStart, string dateEnd, string dateField, CancellationToken cancellationToken);
}
