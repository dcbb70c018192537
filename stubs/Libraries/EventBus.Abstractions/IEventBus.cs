// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
using EventBus.Events;

namespace EventBus.Abstractions;

public interface IEventBus
{
    /// <summary>
    /// Sends the event as JSON to the bus exchange, routed by the event's type name.
    /// <paramref name="persistent"/> asks the broker to keep the message on disk (delivery mode 2).
    /// </summary>
    Task PublishAsync(IntegrationEvent @event, bool persistent = false);

    /// <summary>
    /// Binds the queue named by <paramref name="group"/> to TEvent and consumes it with THandler,
    /// resolved in a new DI scope for every message.
    /// </summary>
    Task SubscribeAsync<TEvent, THandler>(string group)
        where TEvent : IntegrationEvent
        where THandler : IIntegrationEventHandler<TEvent>;

    /// <summary>
    /// Declares <paramref name="queue"/> holding TEvent messages for <paramref name="ttl"/>, after
    /// which they move to <paramref name="targetQueue"/>, whose consumer runs THandler.
    /// </summary>
    Task SubscribeTTLAsync<TEvent, THandler>(string queue, TimeSpan ttl, string targetQueue)
        where TEvent : IntegrationEvent
        where THandler : IIntegrationEventHandler<TEvent>;
}
