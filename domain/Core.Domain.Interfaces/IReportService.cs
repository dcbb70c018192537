/*
 * VAT and job reporting for a company. It returns Syncfusion-paged VAT summaries and details, one
 * job order's summary, and transfer report rows over an interval. It also counts job-task details
 * for a grid query and totals jobs by day, month or year.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IReportService
{
    Task<ListWithIndexOf<ReportVatDetail>> GetReportVatDetails(string companyCode, string jobOrderNo, SyncfusionDataAdapterRequest adapterRequest);
    Task<ListWithIndexOf<ReportVatSummary>> GetReportVatSummaries(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
    /// <summary>
    /// includeFile defaults to false. The result is a ReportVatSummary, whereas the repository's
    /// matching call returns a ReportVat.
    /// </summary>
    Task<ReportVatSummary> GetReportVatSummary(string companyCode, string jobOrderNo, bool includeFile = false);
    List<TransactionReportModel> GetTransferReports(string companyCode, int interval, DateTime start, DateTime? end, string productCode);
    Task<ResponseMessage> GetReportJobTaskDetailCount(string companyCode, MuiDataGridQueryOption query);
    JobSummaryReportModel JobSummaryByType(string companyCode, JobSummaryType summaryType, DateTime start, DateTime? end, string productCode);
}
