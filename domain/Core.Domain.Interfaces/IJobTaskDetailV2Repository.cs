/*
 * Repository contract for job task detail grids and reports driven by MuiDataGridQueryOption. It
 * covers the details of a job, an Xlsx report summary, details for one date, the latest details
 * for searched document numbers, and count reports.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailV2Repository : IRepository<JobTaskDetail>
{
    /// <summary>
    /// Plays the same role as IJobTaskDetailRepository.GetByTaskNo, but with MUI grid paging
    /// instead of a Syncfusion request.
    /// </summary>
    Task<MuiDataGridResponse<JobTaskDetailSummary>> GetByTaskNo(string eTaxNo, MuiDataGridQueryOption query, string companyCode, DateTime dayRecordDisplayLimit);
    Task<List<JobTaskDetailSummary>> GetJobDetailReportSummaryXlsx(string companyCode, string eTaxNo, ReportQueryXlsx request);
    // Base and reference rows of the product's documents on the given date.
    Task<MuiDataGridResponse<DailyJobTaskDetail>> GetJobTaskDetailsForDate(string companyCode, string productCode, string templateNo, string date, MuiDataGridQueryOption query);
    Task<List<JobTaskDetailSummary>> GetLatestJobTaskDetailsByDocumentNo(string companyCode, DocumentSearchRequest request);
    Task<MuiDataGridResponse<JobTaskDetailCountReport>> GetReportJobTaskDetailCount(string companyCode, MuiDataGridQueryOption query);
}
