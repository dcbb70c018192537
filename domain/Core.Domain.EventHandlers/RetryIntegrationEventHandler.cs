/*
 * Replays a failed integration event. The stored event name is resolved to a concrete
 * IntegrationEvent type among the loaded assemblies. The IIntegrationEventHandler for that type is
 * then fetched from the service provider, the stored JSON is deserialized into that type, and the
 * handler's Handle is invoked through reflection and awaited. An unknown name or a missing handler
 * only logs a warning and returns, so that event is not handled.
 */
using EventBus.Abstractions;
using EventBus.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.EventHandlers;

// Hands the wrapped event again to the handler registered for its type in this service.
public class RetryIntegrationEventHandler : IIntegrationEventHandler<RetryIntegrationEvent>
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<RetryIntegrationEventHandler> logger;

    public RetryIntegrationEventHandler(IServiceProvider serviceProvider, ILogger<RetryIntegrationEventHandler> logger)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
    }

    public async Task Handle(RetryIntegrationEvent @event)
    {
        var eventType = FindEventType(@event.EventName);
        if (eventType == null)
        {
            logger.LogWarning("Retry {EventId}: unknown event type {EventName}", @event.Id, @event.EventName);
            return;
        }

        var handlerType = typeof(IIntegrationEventHandler<>).MakeGenericType(eventType);
        var handler = serviceProvider.GetService(handlerType);
        if (handler == null)
        {
            logger.LogWarning("Retry {EventId}: no handler registered for {EventName}", @event.Id, @event.EventName);
            return;
        }

        // Null EventData becomes an empty JSON object, so the handler gets an event with default
        // property values.
        var integrationEvent = JsonConvert.DeserializeObject(@event.EventData ?? "{}", eventType);
        // The attempt number logged is RetryCount plus one, e.g. a stored count of 0 logs attempt
        // 1.
        logger.LogInformation("Retry {EventId}: {EventName}, attempt {RetryCount}", @event.Id, @event.EventName, @event.RetryCount + 1);

        var handle = handlerType.GetMethod(nameof(IIntegrationEventHandler<IntegrationEvent>.Handle), new[] { eventType });
        await (Task)handle!.Invoke(handler, new[] { integrationEvent })!;
    }

    private static Type FindEventType(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return null;
        }

        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a =>
            {
                // An assembly whose types partly fail to load still contributes the types that did
                // load; the null entries are dropped.
                try { return a.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            })
            .Where(t => typeof(IntegrationEvent).IsAssignableFrom(t) && !t.IsAbstract)
            .FirstOrDefault(t => t.FullName == eventName || t.Name == eventName);
    }
}
