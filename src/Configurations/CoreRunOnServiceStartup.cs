/*
 * Subscribes the event bus to its queues when the service starts. RunAsync calls
 * ConfigureCommonEventBus and then ConfigureDelayEventBus, each inside its own try/catch. If the
 * common subscriptions fail, the error is logged and the delayed ones are still attempted, and
 * exceptions from either method are logged rather than rethrown. Each subscription pairs an event
 * type with its IIntegrationEventHandler interface, which AddEventBusEventHandler maps to a
 * concrete handler class. Subscriptions inside a method are awaited one after another, so an
 * exception skips only the remaining subscriptions of that method.
 */
using System;
using System.Threading.Tasks;
using valdaRia.Core.Domain.Commands;
using valdaRia.Core.Domain.Events;
using valdaRia.Core.Domain.EventHandlers;
using valdaRia.Core.Domain.Interfaces;
using EventBus.Abstractions;
using Microsoft.Extensions.Logging;

namespace valdaRia.Core.Application.Configurations;

public class CoreRunOnServiceStartup : IRunOnServiceStartup
{
    /// <summary>
    /// Shared by all three configure methods; supplied by the container, which builds this class as
    /// a transient IRunOnServiceStartup.
    /// </summary>
    private readonly IEventBus eventBus;
    private readonly ILogger<CoreRunOnServiceStartup> logger;
    
    public CoreRunOnServiceStartup(IEventBus eventBus, ILogger<CoreRunOnServiceStartup> logger)
    {
        this.eventBus = eventBus;
        this.logger = logger;
    }

    public async Task RunAsync()
    {
        logger.LogInformation("Running startup tasks");

        try
        {
            await ConfigureCommonEventBus();
            logger.LogInformation("✅ ConfigureCommonEventBus completed");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Common Bus failed");
        }

        try
        {
            await ConfigureDelayEventBus();
            logger.LogInformation("✅ ConfigureDelayEventBus completed");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Delay Bus failed");
        }

        logger.LogInformation("Running startup tasks completed");
    }
    
    public async Task ConfigureCommonEventBus()
    {
        // All seven subscriptions below pass this same group name.
        var groupName = "-Common";

        // Rd Gateway
        await eventBus.SubscribeAsync<RDInformStatusEvent, IIntegrationEventHandler<RDInformStatusEvent>>(groupName);
        await eventBus.SubscribeAsync<RDTaxInvoiceResponseEvent, IIntegrationEventHandler<RDTaxInvoiceResponseEvent>>(groupName);
        await eventBus.SubscribeAsync<RDTraderRegistrationEvent, IIntegrationEventHandler<RDTraderRegistrationEvent>>(groupName);
        
        // Last Login
        await eventBus.SubscribeAsync<UpdateUserLastLoginEvent, IIntegrationEventHandler<UpdateUserLastLoginEvent>>(groupName);
        
        // Retry
        await eventBus.SubscribeAsync<RetryIntegrationEvent, IIntegrationEventHandler<RetryIntegrationEvent>>(groupName);
        
        // Delivery
        await eventBus.SubscribeAsync<valdaRia.Delivery.Domain.IntegrationEvents.UpdateUserEvent, IIntegrationEventHandler<valdaRia.Delivery.Domain.IntegrationEvents.UpdateUserEvent>>(groupName);
        // The Delivery events are written fully qualified because the Delivery namespace is not
        // imported in this file.
        await eventBus.SubscribeAsync<valdaRia.Delivery.Domain.IntegrationEvents.RegenerateXmlEvent, IIntegrationEventHandler<valdaRia.Delivery.Domain.IntegrationEvents.RegenerateXmlEvent>>(groupName);
        
    }

    /// <summary>
    /// Each delayed queue holds messages for its TTL and then forwards them to the
    /// "valdaRia.API-Common" queue, where the common subscriptions consume them. With the five-minute
    /// queue, a message published at 10:00 is delivered to the target at 10:05.
    /// </summary>
    public async Task ConfigureDelayEventBus()
    {
        // Queue names are built by concatenation with no separator, e.g. "-Delay" + "1-hour" gives
        // "-Delay1-hour"; the suffix text is only a label, so changing a TimeSpan leaves the name
        // stating the old delay.
        var groupName = "-Delay";
        var targetQueueName = "valdaRia.API-Common";
        
        await eventBus.SubscribeTTLAsync<TestDelayMsgEvent, IIntegrationEventHandler<TestDelayMsgEvent>>(groupName + "5-minutes", TimeSpan.FromMinutes(5), targetQueueName);

        // Core Event
        await eventBus.SubscribeTTLAsync<HandleRDResponseOneHoursEvent, IIntegrationEventHandler<HandleRDResponseOneHoursEvent>>(groupName + "1-hour", TimeSpan.FromHours(1), targetQueueName);
        await eventBus.SubscribeTTLAsync<HandleRDResponseEightHoursEvent, IIntegrationEventHandler<HandleRDResponseEightHoursEvent>>(groupName +"8-hours", TimeSpan.FromHours(8), targetQueueName);
        
        

    }

    public async Task ConfigureGenerateDocuEventBus()
    {
        // The retry queue name is derived from this value, "valdaRia.Generator" + "_retry" =
        // "valdaRia.Generator_retry", and the same string is passed as the forward target, so
        // retried messages come back to it after the five-minute TTL.
        var groupName = "valdaRia.Generator";
        
        await eventBus.SubscribeAsync<GenerateDocumentEvent, IIntegrationEventHandler<GenerateDocumentEvent>>(groupName);
        
        // event retry pointing to local queue with retry name
        await eventBus.SubscribeTTLAsync<RetryGeneratorDocumentEvent, IIntegrationEventHandler<RetryGeneratorDocumentEvent>>(
            $"{groupName}_retry",
            TimeSpan.FromMinutes(5),
            groupName
        );
    }
}
