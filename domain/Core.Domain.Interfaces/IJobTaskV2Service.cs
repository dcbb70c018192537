/*
 * Service contract for job tasks. It returns a company's tasks and a task's details as grid
 * results, and a product template's tasks for a date given as a string. It also finds the latest
 * details by document number and exports a job detail summary as a stream.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskV2Service
{
    /// <summary>
    /// companyCode is optional and defaults to null, so callers may look up details by eTax number
    /// alone.
    /// </summary>
    Task<ResponseMessage> GetTaskDetails(string eTaxNo, MuiDataGridQueryOption request, string companyCode = null);
    Task<ResponseMessage> GetTasks(string companyCode, MuiDataGridQueryOption request);
    Task<Stream> GetJobDetailSummaryXlsL(string companyCode, string etaxNo, ReportQueryXlsx request);
    Task<ResponseMessage> GetDailyJobTask(string companyCode, string productCode, string templateNo, string dateString, MuiDataGridQueryOption query);
    Task<ResponseMessage> GetLatestJobTaskDetailsByDocumentNo(string companyCode, DocumentSearchRequest request, CancellationToken cancellationToken);
}
