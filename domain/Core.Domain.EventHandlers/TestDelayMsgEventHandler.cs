using EventBus.Abstractions;
using Microsoft.Extensions.Logging;

namespace valdaRia.Core.Domain.EventHandlers;

// Logs a message that went through the five-minute delay queue, with how long it took.
public class TestDelayMsgEventHandler : IIntegrationEventHandler<TestDelayMsgEvent>
{
    private readonly ILogger<TestDelayMsgEventHandler> logger;

    public TestDelayMsgEventHandler(ILogger<TestDelayMsgEventHandler> logger)
    {
        this.logger = logger;
    }

    public Task Handle(TestDelayMsgEvent @event)
    {
        var delay = DateTime.UtcNow - @event.CreationDate.ToUniversalTime();
        logger.LogInformation("TestDelayMsgEvent {EventId} received after {Delay}: {Message}",
            @event.Id, delay, @event.Message);
        return Task.CompletedTask;
    }
}
