/*
 * Receives three RD gateway integration events and turns each into one command sent through the
 * injected mediator, copying the event's fields into it. The mediator's boolean result is the only
 * feedback used. False produces a warning naming the event type and id; the handler neither throws
 * nor retries. An exception from SendCommand passes out to the caller.
 */
using EventBus.Abstractions;
using Microsoft.Extensions.Logging;

namespace valdaRia.Core.Domain.EventHandlers;

// The three RD gateway events become their processing commands.
public class RdGatewayIntegrationEventHandler :
    IIntegrationEventHandler<RDInformStatusEvent>,
    IIntegrationEventHandler<RDTaxInvoiceResponseEvent>,
    IIntegrationEventHandler<RDTraderRegistrationEvent>
{
    private readonly IMediatorHandler bus;
    private readonly ILogger<RdGatewayIntegrationEventHandler> logger;

    public RdGatewayIntegrationEventHandler(IMediatorHandler bus, ILogger<RdGatewayIntegrationEventHandler> logger)
    {
        this.bus = bus;
        this.logger = logger;
    }

    public async Task Handle(RDInformStatusEvent @event)
    {
        var done = await bus.SendCommand(new ProcessInformStatusCommand(@event.RdProfile));
        LogIfNotDone(done, nameof(RDInformStatusEvent), @event.Id);
    }

    public async Task Handle(RDTaxInvoiceResponseEvent @event)
    {
        // The six response fields go in by position in this order; DateResponse is nullable and
        // may arrive as null.
        var done = await bus.SendCommand(new ProcessRdTaxInvoiceResponseCommand(
            @event.EtaxNo, @event.DocumentNo, @event.ConversationId, @event.StatusId, @event.Message, @event.DateResponse));
        LogIfNotDone(done, nameof(RDTaxInvoiceResponseEvent), @event.Id);
    }

    public async Task Handle(RDTraderRegistrationEvent @event)
    {
        var done = await bus.SendCommand(new ProcessTraderRegisterCommand(@event.TraderRegistration));
        LogIfNotDone(done, nameof(RDTraderRegistrationEvent), @event.Id);
    }

    private void LogIfNotDone(bool done, string eventName, Guid eventId)
    {
        if (!done)
        {
            logger.LogWarning("{EventName} {EventId} was not processed", eventName, eventId);
        }
    }
}
