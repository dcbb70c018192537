/*
 * Contract for jobs and their documents. It reads jobs, details, PDF and XML files and status
 * summaries, adds jobs from import data or send requests, and updates job and detail status. It
 * also cancels jobs, handles manual jobs, regeneration and transactions by job. Six lookups take
 * an optional companyCode that defaults to null.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskService
{
    Task<JobTaskSummary> GetTaskById(string eTaxNo, string companyCode = null);
    Task<JobTaskDetailViewModel> GetTaskDetail(string eTaxNo, string documentNo, string companyCode = null);
    Task<Stream> GetTaskDetailPdfFile(string eTaxNo, string documentNo, string companyCode = null);
    /// <summary>
    /// Returns the file path together with the file bytes as a tuple, while GetTaskDetailPdfFile
    /// returns a Stream.
    /// </summary>
    Task<(string FilePath, byte[] BytesContent)> GetTaskDetailPdfFilePathAsync(string eTaxNo, string documentNo, string companyCode = null);
    Task<ListWithIndexOf<JobTaskDetailSummary>> GetTaskDetails(string eTaxNo, SyncfusionDataAdapterRequest adapterRequest, string companyCode = null);
    Task<Stream> GetTaskDetailXmlFileAsync(string eTaxNo, string documentNo, string companyCode = null);
    Task<ListWithIndexOf<JobTaskSummary>> GetTasks(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
    Task<List<JobTaskStatusSummary>> GetTasksStatusSummary(string companyCode);
    Task<List<JobTaskStatusSummary>> GetTaskDetailsStatusSummary(string companyCode, string eTaxNo);
    /// <summary>
    /// Every argument after dataImport is optional: the flags default to false, workingFlag to its
    /// default value, and docOneIdStart, userImportModel and existingTask to null.
    /// </summary>
    Task<JobTask> AddTask(DataImportModel dataImport, bool isBatchProcessing = false, bool skipSignPdfPrinting = false, Workings workingFlag = default, long? docOneIdStart = null, EventUserImportModel userImportModel = null, JobTask existingTask = null);
    /// <summary>
    /// This overload adds a list of send requests under the given eTaxNo and reports success as a
    /// bool.
    /// </summary>
    Task<bool> AddTask(List<SendDataRequestModel> datas, string eTaxNo);
    /// <summary>
    /// Identifies the job by a string batchId, while the next overload takes the JobTask itself.
    /// </summary>
    Task<bool> UpdateStatusTask(string batchId, JobStatus status, string errorMessage = null);
    Task UpdateStatusTask(JobTask jobTask, JobStatus status, string errorMessage = null);
    Task UpdateStatusTaskDetail(JobTaskDetail detail, JobStatus status, string errorMessage = null);
    /// <summary>
    /// Takes error messages as a string dictionary, while UpdateStatusTaskAndTaskDetailAsync takes
    /// a single message.
    /// </summary>
    Task<bool> UpdateStatusTaskAndTaskDetail(JobTask jobTask, JobStatus status, Dictionary<string, string> errorMessages = null);
    Task<bool> CancelTaskById(string eTaxNo);
    Task<List<JobTaskDetail>> GetNonSuccessJobTaskDetailAsync(string eTaxNo);
    Task AddJobTaskManualAsync(JobTaskManualDto task);
    Task CancelJobTaskManualAsync(string jobOrderNo);
    Task<bool> UpdateJobTaskDateRegenerateAsync(string etaxNo);
    Task<List<JobTask>> GetJobTasksByCompanyCode(ReGenerateDocumentDto reGenerateDocument);
    Task<bool> UpdateStatusTaskAndTaskDetailAsync(JobTask jobTask, JobStatus status, string errorMessage = null);
    Task HandleRegenerateXmlAsync(string etaxNo, string documentNo);
    /// <summary>
    /// userImportModel is optional and defaults to null.
    /// </summary>
    Task<AddTransactionByJobTaskResultDto> AddTransactionsByJobTaskAsync(AddTransactionByJobTaskDto creationContext, DataImportModel data, EventUserImportModel userImportModel = null);
}
