/*
 * Integration event that carries one D365EventConsumeModel as Request; the empty constructor lets
 * the event bus deserialize it.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record D365ConsumerEvent : IntegrationEvent
{
    public D365ConsumerEvent()
    {
    }

    public D365ConsumerEvent(D365EventConsumeModel request)
    {
        Request = request;
    }

    public D365EventConsumeModel Request { get; set; }
}
