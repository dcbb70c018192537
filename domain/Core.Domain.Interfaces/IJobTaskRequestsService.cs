/*
 * Contract for job task requests: summaries and counts wrapped in ResponseMessage, DTO lookups by
 * line user id or request id, deletion by LIFF id, status updates, request info with cancellation,
 * and adding a request from delivery data.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskRequestsService
{
    Task<ResponseMessage> GetJobRequestSummaries(string companyCode, MuiDataGridQueryOption query);
    Task<ResponseMessage> GetCountJobRequest(string companyCode);
    Task<List<JobTaskRequestDto>> GetJobTaskByLineUserId(string lineUserId);
    Task<bool> DeleteJobTaskByLiffId(string liffId, string companyCode);
    Task<JobTaskRequestDto> GetJobRequestByRequestId(Guid requestId);
    Task<JobTaskRequests> UpdateJobRequestStatus(int statusId, valdaRia.Domain.Core.Models.JobTaskRequests currentData);
    Task<JobTaskRequestResponse> GetRequestInfo(Guid jobTaskRequestId, CancellationToken cancellationToken);
    Task<JobTaskRequests> AddJobRequest(JobTaskRequestDelivery data);
}
