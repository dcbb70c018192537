/*
 * Passes each RegenerateXmlEvent's EtaxNo and DocumentNo to
 * IJobTaskService.HandleRegenerateXmlAsync and returns that task, so any failure reaches the
 * caller of Handle.
 */
using EventBus.Abstractions;

namespace valdaRia.Delivery.Domain.IntegrationEventHandlers;

public class RegenerateXmlEventHandler : IIntegrationEventHandler<RegenerateXmlEvent>
{
    private readonly IJobTaskService jobTaskService;

    public RegenerateXmlEventHandler(IJobTaskService jobTaskService)
    {
        this.jobTaskService = jobTaskService;
    }

    public Task Handle(RegenerateXmlEvent @event)
    {
        return jobTaskService.HandleRegenerateXmlAsync(@event.EtaxNo, @event.DocumentNo);
    }
}
