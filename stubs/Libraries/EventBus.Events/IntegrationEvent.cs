// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
namespace EventBus.Events;

// A record, because the events derive from it as positional records
// (e.g. new WebhookNotificationEvent(..., TransferEventType: ...)).
public record IntegrationEvent
{
    public IntegrationEvent()
    {
        Id = Guid.NewGuid();
        CreationDate = DateTime.UtcNow;
    }

    public Guid Id { get; init; }

    public DateTime CreationDate { get; init; }
}
