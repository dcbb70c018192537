/*
 * Builds a status snapshot of one job task detail for the event bus. The values are copied at
 * construction, so a later change to the detail does not reach the event, and it should be built
 * after the detail's last update.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

// Copies the detail's fields rather than holding the entity, whose navigations would make the
// JSON loop.
public record UpdateJobTaskDetailStatusEvent : IntegrationEvent
{
    public UpdateJobTaskDetailStatusEvent()
    {
    }

    /// <summary>
    /// detail must not be null, because the first read throws on null; errorMessage is optional and
    /// stays null when it is left out.
    /// </summary>
    public UpdateJobTaskDetailStatusEvent(JobTaskDetail detail, DateTime dateStatusUpdated, string errorMessage = null)
    {
        EtaxNo = detail.EtaxNo;
        DocumentNo = detail.DocumentNo;
        DocumentType = detail.DocumentType;
        CompanyCode = detail.CompanyCode;
        StatusId = detail.StatusId;
        DateCompleted = detail.DateCompleted;
        ModifiedBy = detail.ModifiedBy;
        // DateStatusUpdated comes from the caller, not from the detail, so the caller chooses the
        // timestamp the event reports.
        DateStatusUpdated = dateStatusUpdated;
        ErrorMessage = errorMessage;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string CompanyCode { get; set; }
    public int StatusId { get; set; }
    public DateTime? DateCompleted { get; set; }
    public string ModifiedBy { get; set; }
    public DateTime DateStatusUpdated { get; set; }
    public string ErrorMessage { get; set; }
}
