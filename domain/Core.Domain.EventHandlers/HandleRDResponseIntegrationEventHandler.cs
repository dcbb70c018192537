/*
 * Turns the two delayed RD-response events into mediator commands, passing EtaxNo, DocumentNo and
 * ConversationId through, and logs a warning when a command reports false. A false result is only
 * logged; nothing is retried or published again.
 */
using EventBus.Abstractions;
using Microsoft.Extensions.Logging;

namespace valdaRia.Core.Domain.EventHandlers;

// After one hour the RD answer is checked (HandleRDResponseCommand); after eight hours it is
// processed (ProcessRDResponseCommand).
public class HandleRDResponseIntegrationEventHandler :
    IIntegrationEventHandler<HandleRDResponseOneHoursEvent>,
    IIntegrationEventHandler<HandleRDResponseEightHoursEvent>
{
    private readonly IMediatorHandler bus;
    private readonly ILogger<HandleRDResponseIntegrationEventHandler> logger;

    public HandleRDResponseIntegrationEventHandler(IMediatorHandler bus, ILogger<HandleRDResponseIntegrationEventHandler> logger)
    {
        this.bus = bus;
        this.logger = logger;
    }

    public async Task Handle(HandleRDResponseOneHoursEvent @event)
    {
        // The command's handler returns false only when the document is not found, so this warning
        // points at a missing detail; a found document counts as done whether or not it was sent
        // again.
        var done = await bus.SendCommand(new HandleRDResponseCommand(@event.EtaxNo, @event.DocumentNo, @event.ConversationId));
        if (!done)
        {
            logger.LogWarning("HandleRDResponseCommand not done for {EtaxNo} {DocumentNo}", @event.EtaxNo, @event.DocumentNo);
        }
    }

    public async Task Handle(HandleRDResponseEightHoursEvent @event)
    {
        // Here too, false comes only from a missing detail, because a found document counts as
        // done whether it was marked Failed or already had an RD answer.
        var done = await bus.SendCommand(new ProcessRDResponseCommand(@event.EtaxNo, @event.DocumentNo, @event.ConversationId));
        if (!done)
        {
            logger.LogWarning("ProcessRDResponseCommand not done for {EtaxNo} {DocumentNo}", @event.EtaxNo, @event.DocumentNo);
        }
    }
}
