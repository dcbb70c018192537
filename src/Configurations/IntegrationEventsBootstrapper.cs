/*
 * Maps each integration event type to the handler class that processes it, supplying the
 * IIntegrationEventHandler<T> interfaces that CoreRunOnServiceStartup subscribes with. Several
 * classes handle more than one event. RdGatewayIntegrationEventHandler takes the three RD gateway
 * events, HandleRDResponseIntegrationEventHandler takes both delay events, and
 * GenerateDocumenEventHandler takes the generate, retry and dead-letter events. The RD gateway
 * handlers are transient and the rest are scoped.
 */
using AutoMapper.Configuration;
using valdaRia.Core.Domain.EventHandlers;
using valdaRia.Core.Domain.Events;
using valdaRia.Delivery.Domain.IntegrationEventHandlers;
using valdaRia.Delivery.Domain.IntegrationEvents;
using EventBus.Abstractions;
using EventBus.Events;
using EventBus.RabbitMQ;
using Microsoft.Extensions.DependencyInjection;

namespace valdaRia.Core.Application.Configurations;

public static class IntegrationEventsBootstrapper
{
    /// <summary>
    /// Internal, so only code in this assembly can call it, although the class itself is public.
    /// </summary>
    internal static IServiceCollection AddEventBusEventHandler(this IServiceCollection services)
    {
         
        // Core Event
        services.AddTransient<IIntegrationEventHandler<RDInformStatusEvent>, RdGatewayIntegrationEventHandler>();
        // Transient, so a new RdGatewayIntegrationEventHandler is built each time any of these
        // three interfaces is resolved, and no instance state carries from one event to the next.
        services.AddTransient<IIntegrationEventHandler<RDTaxInvoiceResponseEvent>, RdGatewayIntegrationEventHandler>();
        services.AddTransient<IIntegrationEventHandler<RDTraderRegistrationEvent>, RdGatewayIntegrationEventHandler>();
        
        // last login
        services.AddScoped<IIntegrationEventHandler<UpdateUserLastLoginEvent>, UserAccessEventHandler>();
        
        // common
        services.AddScoped<IIntegrationEventHandler<RetryIntegrationEvent>,  RetryIntegrationEventHandler>();
        
        // DELIVERY
        services.AddScoped<IIntegrationEventHandler<UpdateUserEvent>,  UpdateUserEventHandler>();

        services.AddScoped<IIntegrationEventHandler<RegenerateXmlEvent>, RegenerateXmlEventHandler>();
        // Pairs with the five-minute delayed subscription of TestDelayMsgEvent in
        // ConfigureDelayEventBus.
        services.AddScoped<IIntegrationEventHandler<TestDelayMsgEvent>, TestDelayMsgEventHandler>();
        
        
        //HandleRDResponseOneHour
        services.AddScoped<IIntegrationEventHandler<HandleRDResponseOneHoursEvent>, HandleRDResponseIntegrationEventHandler>();
        
        //HandleRDResponseEightHours
        services.AddScoped<IIntegrationEventHandler<HandleRDResponseEightHoursEvent>, HandleRDResponseIntegrationEventHandler>();
        
        //GenerateDocumenEventHandler
        services.AddScoped<IIntegrationEventHandler<GenerateDocumentEvent>, GenerateDocumenEventHandler>();
        
        // Retry
        services.AddScoped<IIntegrationEventHandler<RetryGeneratorDocumentEvent>, GenerateDocumenEventHandler>();
        
        // Dead Letter
        services.AddScoped<IIntegrationEventHandler<DocumentProcessingDeadLetter>, GenerateDocumenEventHandler>();
        
        return services;
    }
}
