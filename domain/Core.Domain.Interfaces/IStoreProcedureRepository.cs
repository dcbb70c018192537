namespace valdaRia.Core.Domain.Interfaces;

public interface IStoreProcedureRepository
{
    // Rows of the daily sales report; productCodes and documentTypes are comma-separated or null.
    Task<List<ReportJobTaskDaily>> DataGridDailyReport(string companyCode, string productCodes, DateTime dateStart, DateTime dateEnd, string templateNo, string documentTypes = null);
    // Rebuilds the report rows of one job.
    Task UpdateReportDateDocumentByETaxNo(string companyCode, string eTaxNo);
    // Document counts per document type and date part (interval: 1 day, 2 month, 3 year).
    List<TransactionSummaryItem> TransactionSummary(string companyCode, int interval, DateTime start, DateTime? end, string productCode);
    JobSummaryResult JobSummary(string companyCode, JobSummaryType summaryType, DateTime start, DateTime? end, string productCode);
    // dateField names the date column filtered on (e.g. "DateCreated", "DateDocument").
    Task<List<DashboardStatusCount>> GetDashboardEmailCountAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken);
    Task<List<DashboardStatusCount>> GetDashboardSmsCountAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken);
    Task<List<DashboardStatusCount>> GetDashboardTransferRdAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken);
    Task<DashboardMetric> GetDashboardMetricAsync(string companyCode, DateTime dateFrom, DateTime dateTo, string dateField, CancellationToken cancellationToken);
    // types: comma-separated document types, or null for all.
    Task<List<DashboardTransaction>> GetDashboardTransactionsAsync(string companyCode, int year, string types, string dateField, CancellationToken cancellationToken);
}
