/*
 * Repository contract that reads a detail request by its JobTaskRequests id and adds a new one.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailRequestsRepository : IRepository<JobTaskDetailRequests>
{
    // With its JobTaskRequests row.
    Task<JobTaskDetailRequests> GetJobDetailRequest(Guid jobTaskRequestId);
    Task AddJobDetailRequest(JobTaskDetailRequests jobTaskDetailRequest);
}
