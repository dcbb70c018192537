// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
namespace EventBus.Abstractions;

public interface IIntegrationEventHandler<in TEvent>
{
    Task Handle(TEvent @event);
}
