namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskRepository : IRepository<JobTask>
{
    Task<JobTaskSummary> GetTaskById(string eTaxNo, string companyCode, DateTime dayRecordDisplayLimit);
    Task<ListWithIndexOf<JobTaskSummary>> GetTasks(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime dayRecordDisplayLimit);
    // Returns the updated job, or null when there is none.
    Task<JobTask> UpdateJobStatusByJobNo(string eTaxNo, JobStatus status);
    // Returns the number of rows written.
    Task<int> UpdateJobTaskDateRegenerateAsync(string eTaxNo);
    Task<List<JobTask>> GetJobTasksByCompanyCode(ReGenerateDocumentDto reGenerateDocument);
}
