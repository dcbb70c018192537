/*
 * Reports one success or failure for the job task with the given EtaxNo.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record UpdateJobTaskStatEvent : IntegrationEvent
{
    public UpdateJobTaskStatEvent()
    {
    }

    public UpdateJobTaskStatEvent(string etaxNo, bool isSuccess)
    {
        EtaxNo = etaxNo;
        IsSuccess = isSuccess;
    }

    public string EtaxNo { get; set; }
    public bool IsSuccess { get; set; }
}
