/*
 * Sets the status of the job task with the given EtaxNo, with an optional error message.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record UpdateJobTaskStatusEvent : IntegrationEvent
{
    public UpdateJobTaskStatusEvent()
    {
    }

    public UpdateJobTaskStatusEvent(string etaxNo, int statusId, string errorMessage = null)
    {
        EtaxNo = etaxNo;
        StatusId = statusId;
        ErrorMessage = errorMessage;
    }

    public string EtaxNo { get; set; }
    public int StatusId { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Neither constructor sets DateStatusUpdated, so it stays null unless it is assigned
    /// afterwards.
    /// </summary>
    public DateTime? DateStatusUpdated { get; set; }
}
