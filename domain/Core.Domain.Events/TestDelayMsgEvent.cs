/*
 * Integration event carrying only a text message, which TestDelayMsgEventHandler logs along with
 * its delay.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

public record TestDelayMsgEvent : IntegrationEvent
{
    public TestDelayMsgEvent()
    {
    }

    public TestDelayMsgEvent(string message)
    {
        Message = message;
    }

    public string Message { get; set; }
}
