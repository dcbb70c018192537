// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
using System.Collections.Concurrent;
using System.Text;
using EventBus.Abstractions;
using EventBus.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace EventBus.RabbitMQ;

/// <summary>
/// Event bus over one durable direct exchange (<see cref="EventBusSettings.ExchangeName"/>).
/// A published event goes to the exchange as JSON with routing key = its type name (also kept in the
/// message's "type" property, which survives dead-lettering). Each subscribed queue has one consumer
/// channel; a message is handled by the handlers registered for its event name on that queue, each in
/// a new DI scope, then acked; on failure it is logged and nacked without requeue.
/// </summary>
public sealed class RabbitMQEventBus : IEventBus, IDisposable, IAsyncDisposable
{
    private readonly EventBusSettings settings;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<RabbitMQEventBus> logger;
    private readonly ConnectionFactory connectionFactory;

    private readonly SemaphoreSlim connectionLock = new(1, 1);
    private readonly SemaphoreSlim publishLock = new(1, 1);
    private readonly SemaphoreSlim subscribeLock = new(1, 1);
    private readonly ConcurrentDictionary<string, QueueConsumer> consumers = new(StringComparer.Ordinal);

    private IConnection connection;
    private IChannel publishChannel;
    private bool disposed;

    public RabbitMQEventBus(EventBusSettings settings, IServiceScopeFactory scopeFactory, ILogger<RabbitMQEventBus> logger = null)
    {
        this.settings = settings ?? new EventBusSettings();
        this.scopeFactory = scopeFactory;
        this.logger = logger ?? NullLogger<RabbitMQEventBus>.Instance;
        connectionFactory = new ConnectionFactory
        {
            HostName = this.settings.HostName,
            Port = this.settings.Port,
            UserName = this.settings.UserName,
            Password = this.settings.Password,
            VirtualHost = string.IsNullOrEmpty(this.settings.VirtualHost) ? "/" : this.settings.VirtualHost,
            ClientProvidedName = this.settings.SubscriptionClientName,
            AutomaticRecoveryEnabled = true,
            TopologyRecoveryEnabled = true,
        };
    }

    public EventBusSettings Settings => settings;

    /// <summary>
    /// Queue naming rule: a name that starts with '-', '_' or '.' is a group suffix and is appended to
    /// the subscription client name ("-Common" -> "valdaRia.API-Common", "-Delay5-minutes" ->
    /// "valdaRia.API-Delay5-minutes"); any other name is already a full queue name and is used as is
    /// ("valdaRia.API-Common", "valdaRia.Generator", "valdaRia.Generator_retry"). An empty name gives
    /// the client name itself. The rule is applied to subscription groups, TTL queues and TTL targets.
    /// </summary>
    public static string ResolveQueueName(string name, string subscriptionClientName)
    {
        if (string.IsNullOrEmpty(name))
        {
            return subscriptionClientName;
        }

        return name[0] is '-' or '_' or '.' ? subscriptionClientName + name : name;
    }

    public static string GetEventName(Type eventType) => eventType.Name;

    public async Task PublishAsync(IntegrationEvent @event, bool persistent = false)
    {
        ArgumentNullException.ThrowIfNull(@event);
        ObjectDisposedException.ThrowIf(disposed, this);

        var eventType = @event.GetType();
        var eventName = GetEventName(eventType);
        var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(@event, eventType, null));
        var properties = new BasicProperties
        {
            ContentType = "application/json",
            ContentEncoding = "utf-8",
            Type = eventName,
            MessageId = @event.Id.ToString(),
            Timestamp = new AmqpTimestamp(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            DeliveryMode = persistent ? DeliveryModes.Persistent : DeliveryModes.Transient,
        };

        await publishLock.WaitAsync();
        try
        {
            if (publishChannel is not { IsOpen: true })
            {
                if (publishChannel != null)
                {
                    await SafeDisposeAsync(publishChannel);
                }

                var conn = await GetConnectionAsync();
                publishChannel = await conn.CreateChannelAsync(new CreateChannelOptions(
                    publisherConfirmationsEnabled: true, publisherConfirmationTrackingEnabled: true));
                await DeclareExchangeAsync(publishChannel);
            }

            await publishChannel.BasicPublishAsync(settings.ExchangeName, eventName, false, properties, body);
        }
        finally
        {
            publishLock.Release();
        }

        logger.LogDebug("Published {EventName} {EventId} to exchange {Exchange}", eventName, @event.Id, settings.ExchangeName);
    }

    public async Task SubscribeAsync<TEvent, THandler>(string group)
        where TEvent : IntegrationEvent
        where THandler : IIntegrationEventHandler<TEvent>
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var queueName = ResolveQueueName(group, settings.SubscriptionClientName);
        var eventName = GetEventName(typeof(TEvent));

        await subscribeLock.WaitAsync();
        try
        {
            var consumer = await GetOrCreateConsumerAsync(queueName);
            await consumer.Channel.QueueBindAsync(queueName, settings.ExchangeName, eventName);
            consumer.Add(eventName, Subscription.Create<TEvent, THandler>());
            await StartConsumerAsync(consumer);
        }
        finally
        {
            subscribeLock.Release();
        }

        logger.LogInformation("Subscribed {EventName} with {Handler} on queue {Queue}", eventName, typeof(THandler).Name, queueName);
    }

    public async Task SubscribeTTLAsync<TEvent, THandler>(string queue, TimeSpan ttl, string targetQueue)
        where TEvent : IntegrationEvent
        where THandler : IIntegrationEventHandler<TEvent>
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (ttl <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(ttl), "The delay must be positive.");
        }

        var delayQueueName = ResolveQueueName(queue, settings.SubscriptionClientName);
        var targetQueueName = ResolveQueueName(targetQueue, settings.SubscriptionClientName);
        if (delayQueueName == targetQueueName)
        {
            throw new ArgumentException("The delay queue and its target must differ.", nameof(targetQueue));
        }

        var eventName = GetEventName(typeof(TEvent));

        await subscribeLock.WaitAsync();
        try
        {
            // The target queue and its consumer first, so that it knows TEvent before any message
            // can expire into it.
            var consumer = await GetOrCreateConsumerAsync(targetQueueName);
            consumer.Add(eventName, Subscription.Create<TEvent, THandler>());

            var arguments = new Dictionary<string, object>
            {
                ["x-message-ttl"] = (long)ttl.TotalMilliseconds,
                ["x-dead-letter-exchange"] = string.Empty,
                ["x-dead-letter-routing-key"] = targetQueueName,
            };
            // On its own channel: a declaration the broker refuses (e.g. the queue exists with another
            // TTL) closes that channel only, not the target queue's consumer.
            var conn = await GetConnectionAsync();
            await using (var channel = await conn.CreateChannelAsync())
            {
                await channel.QueueDeclareAsync(delayQueueName, durable: true, exclusive: false, autoDelete: false, arguments: arguments);
                await channel.QueueBindAsync(delayQueueName, settings.ExchangeName, eventName);
                await channel.CloseAsync();
            }

            await StartConsumerAsync(consumer);
        }
        finally
        {
            subscribeLock.Release();
        }

        logger.LogInformation("Subscribed {EventName} with {Handler} through delay queue {Queue} ({Ttl}) into {Target}",
            eventName, typeof(THandler).Name, delayQueueName, ttl, targetQueueName);
    }

    private async Task<IConnection> GetConnectionAsync()
    {
        await connectionLock.WaitAsync();
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Once created the connection is reused; the client's automatic recovery reopens it
            // (and its channels, exchange, queues, bindings and consumers) after a network failure.
            connection ??= await connectionFactory.CreateConnectionAsync();
            return connection;
        }
        finally
        {
            connectionLock.Release();
        }
    }

    private Task DeclareExchangeAsync(IChannel channel) =>
        channel.ExchangeDeclareAsync(settings.ExchangeName, ExchangeType.Direct, durable: true, autoDelete: false);

    // Called under subscribeLock.
    private async Task<QueueConsumer> GetOrCreateConsumerAsync(string queueName)
    {
        if (consumers.TryGetValue(queueName, out var existing) && existing.Channel.IsOpen)
        {
            return existing;
        }

        if (existing != null)
        {
            consumers.TryRemove(queueName, out _);
            await SafeDisposeAsync(existing.Channel);
        }

        var conn = await GetConnectionAsync();
        var channel = await conn.CreateChannelAsync();
        await DeclareExchangeAsync(channel);
        await channel.QueueDeclareAsync(queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
        await channel.BasicQosAsync(0, settings.PrefetchCount == 0 ? (ushort)10 : settings.PrefetchCount, false);

        var consumer = new QueueConsumer(queueName, channel);
        if (existing != null)
        {
            consumer.CopyFrom(existing);
        }

        consumers[queueName] = consumer;
        return consumer;
    }

    // Called under subscribeLock.
    private async Task StartConsumerAsync(QueueConsumer consumer)
    {
        if (consumer.Started)
        {
            return;
        }

        var basicConsumer = new AsyncEventingBasicConsumer(consumer.Channel);
        basicConsumer.ReceivedAsync += (_, ea) => OnMessageAsync(consumer, ea);
        await consumer.Channel.BasicConsumeAsync(consumer.QueueName, autoAck: false, consumer: basicConsumer);
        consumer.Started = true;
    }

    private async Task OnMessageAsync(QueueConsumer consumer, BasicDeliverEventArgs ea)
    {
        // A dead-lettered message arrives with the target queue as routing key, so the event name
        // comes from the "type" property first.
        var eventName = ea.BasicProperties?.Type;
        if (string.IsNullOrEmpty(eventName))
        {
            eventName = ea.RoutingKey;
        }

        try
        {
            var subscriptions = consumer.Get(eventName);
            if (subscriptions.Count == 0)
            {
                throw new InvalidOperationException($"No handler is subscribed for event '{eventName}' on queue '{consumer.QueueName}'.");
            }

            var json = Encoding.UTF8.GetString(ea.Body.Span);
            foreach (var subscription in subscriptions)
            {
                var integrationEvent = JsonConvert.DeserializeObject(json, subscription.EventType)
                    ?? throw new InvalidOperationException($"Event '{eventName}' has an empty body.");

                await using var scope = scopeFactory.CreateAsyncScope();
                await subscription.Invoke(scope.ServiceProvider, integrationEvent);
            }

            await consumer.Channel.BasicAckAsync(ea.DeliveryTag, false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Handling {EventName} from queue {Queue} failed; the message is dropped", eventName, consumer.QueueName);
            try
            {
                await consumer.Channel.BasicNackAsync(ea.DeliveryTag, false, false);
            }
            catch (Exception nackException)
            {
                logger.LogWarning(nackException, "Nack of {EventName} on queue {Queue} failed", eventName, consumer.QueueName);
            }
        }
    }

    private static async Task SafeDisposeAsync(IChannel channel)
    {
        try
        {
            if (channel.IsOpen)
            {
                await channel.CloseAsync();
            }
        }
        catch (Exception)
        {
            // Closing a broken channel may fail; it is dropped either way.
        }

        try
        {
            await channel.DisposeAsync();
        }
        catch (Exception)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;

        foreach (var consumer in consumers.Values)
        {
            await SafeDisposeAsync(consumer.Channel);
        }

        consumers.Clear();

        if (publishChannel != null)
        {
            await SafeDisposeAsync(publishChannel);
            publishChannel = null;
        }

        if (connection != null)
        {
            try
            {
                if (connection.IsOpen)
                {
                    await connection.CloseAsync();
                }

                await connection.DisposeAsync();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Closing the RabbitMQ connection failed");
            }

            connection = null;
        }
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    private sealed class Subscription
    {
        public Type EventType { get; private init; }

        public Type HandlerType { get; private init; }

        public Func<IServiceProvider, object, Task> Invoke { get; private init; }

        public static Subscription Create<TEvent, THandler>()
            where TEvent : IntegrationEvent
            where THandler : IIntegrationEventHandler<TEvent> =>
            new()
            {
                EventType = typeof(TEvent),
                HandlerType = typeof(THandler),
                // THandler is usually the interface IIntegrationEventHandler<TEvent> registered in DI;
                // a concrete class that is not registered is created with its dependencies.
                Invoke = (services, integrationEvent) =>
                    ActivatorUtilities.GetServiceOrCreateInstance<THandler>(services).Handle((TEvent)integrationEvent),
            };
    }

    private sealed class QueueConsumer
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<Type, Subscription>> handlers = new(StringComparer.Ordinal);

        public QueueConsumer(string queueName, IChannel channel)
        {
            QueueName = queueName;
            Channel = channel;
        }

        public string QueueName { get; }

        public IChannel Channel { get; }

        public bool Started { get; set; }

        public void Add(string eventName, Subscription subscription) =>
            handlers.GetOrAdd(eventName, _ => new ConcurrentDictionary<Type, Subscription>())[subscription.HandlerType] = subscription;

        public IReadOnlyList<Subscription> Get(string eventName) =>
            handlers.TryGetValue(eventName, out var byHandler) ? byHandler.Values.ToList() : [];

        public void CopyFrom(QueueConsumer other)
        {
            foreach (var (eventName, byHandler) in other.handlers)
            {
                foreach (var subscription in byHandler.Values)
                {
                    Add(eventName, subscription);
                }
            }
        }
    }
}
