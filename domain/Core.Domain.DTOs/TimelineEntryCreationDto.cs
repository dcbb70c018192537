/*
 * Describes one timeline event to record for a document; UserType defaults to User, so callers set
 * it only for other kinds of actor.
 */
namespace valdaRia.Core.Domain.DTOs;

// One entry of a bulk timeline insert (IJobTaskDetailHistoryService.InsertTimelineBulkAsync).
public class TimelineEntryCreationDto
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocType { get; set; }
    public string CompanyCode { get; set; }
    public EventHistoryType HistoryType { get; set; }
    public UserHistoryType UserType { get; set; } = UserHistoryType.User;
    public string Data { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// RefEtaxNo and RefDocumentNo name a referenced document, for events that carry one.
    /// </summary>
    public string RefEtaxNo { get; set; }
    public string RefDocumentNo { get; set; }
    public EventUserImportModel UserImportModel { get; set; }
}
