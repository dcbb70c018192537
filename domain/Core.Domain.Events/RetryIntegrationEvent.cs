using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// Carries an event whose handling failed: EventName is the event type's name (or full name),
// EventData its JSON.
public record RetryIntegrationEvent : IntegrationEvent
{
    public RetryIntegrationEvent()
    {
    }

    public RetryIntegrationEvent(string eventName, string eventData, int retryCount = 0, string errorMessage = null)
    {
        EventName = eventName;
        EventData = eventData;
        RetryCount = retryCount;
        ErrorMessage = errorMessage;
    }

    public string EventName { get; set; }
    public string EventData { get; set; }
    public int RetryCount { get; set; }
    public string ErrorMessage { get; set; }
}
