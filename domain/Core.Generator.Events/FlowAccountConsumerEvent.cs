/*
 * Integration event whose only payload is an hour number, set through the constructor.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record FlowAccountConsumerEvent : IntegrationEvent
{
    public FlowAccountConsumerEvent()
    {
    }

    public FlowAccountConsumerEvent(int hour)
    {
        Hour = hour;
    }

    public int Hour { get; set; }
}
