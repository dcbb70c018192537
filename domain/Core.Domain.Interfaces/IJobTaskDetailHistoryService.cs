/*
 * Contract for a document's timeline: reading it and inserting entries one at a time or in bulk.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailHistoryService
{
    Task<ServiceResponseViewModel<List<JobTaskDetailHistoryDto>>> GetTimelineAsync(string eTaxNo, string documentNo);
    /// <summary>
    /// userType defaults to User; data, description, the reference numbers and userImportModel
    /// default to null.
    /// </summary>
    Task InsertTimelineAsync(string eTaxNo, string documentNo, string docType, string companyCode, EventHistoryType historyType, UserHistoryType userType = UserHistoryType.User, string data = null, string description = null, string refETaxNo = null, string refDocumentNo = null, EventUserImportModel userImportModel = null);
    /// <summary>
    /// Unlike InsertTimelineAsync, userType is required here and there is no user import model.
    /// </summary>
    Task InsertTimelineFromSystemAsync(string eTaxNo, string documentNo, string docType, string companyCode, EventHistoryType historyType, UserHistoryType userType, string data = null, string description = null, string refETaxNo = null, string refDocumentNo = null);
    Task InsertTimelineBulkAsync(List<TimelineEntryCreationDto> entries);
}
