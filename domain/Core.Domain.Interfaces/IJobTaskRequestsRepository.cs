/*
 * Repository contract for job task requests. It provides paged summaries, a count of new requests,
 * lookups by line user id, LIFF id or request id, status changes and inserts, and relinks a guest
 * id to a line user id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskRequestsRepository : IRepository<JobTaskRequests>
{
    Task<MuiDataGridResponse<valdaRia.Domain.Core.Models.JobTaskRequestDto>> GetJobRequestSummaries(string companyCode, MuiDataGridQueryOption query);
    Task<int> GetCountNewJobRequest(string companyCode);
    Task<List<JobTaskRequests>> GetJobRequestByUID(string lineUserId);
    Task<List<JobTaskRequests>> GetJobRequestByLiffId(string liffId, string companyCode);
    Task<JobTaskRequests> GetJobRequestByKey(Guid jobTaskRequestId);
    /// <summary>
    /// Takes the current entity and a numeric status id, and returns a JobTaskRequests.
    /// </summary>
    Task<JobTaskRequests> UpdateStatus(int statusId, JobTaskRequests jobTaskRequest);
    // Returns the stored row, or null when nothing was written.
    Task<JobTaskRequests> AddJobTaskRequest(JobTaskRequests jobTaskRequest);
    Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, string guestGuId);
}
