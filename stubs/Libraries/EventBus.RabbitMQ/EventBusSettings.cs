// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
namespace EventBus.RabbitMQ;

public class EventBusSettings
{
    public string HostName { get; set; } = "127.0.0.1";

    public int Port { get; set; } = 5672;

    public string UserName { get; set; } = "guest";

    public string Password { get; set; } = "guest";

    public string VirtualHost { get; set; } = "/";

    /// <summary>The one direct exchange every event is published to.</summary>
    public string ExchangeName { get; set; } = "valdaRia_event_bus";

    /// <summary>Prefix of this service's queue names (see RabbitMQEventBus.ResolveQueueName).</summary>
    public string SubscriptionClientName { get; set; } = "valdaRia.API";

    /// <summary>Unacknowledged messages a consumer channel may hold at once.</summary>
    public ushort PrefetchCount { get; set; } = 10;
}
