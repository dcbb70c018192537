using EventBus.Abstractions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain.CommandHandlers;

// One hour after a document went to RD: when RD has not answered yet, the document is sent again
// (RegenerateXmlEvent: marked for re-processing and its XML re-generated). An answered or skipped
// document needs nothing.
public class HandleRDResponseCommandHandler : IRequestHandler<HandleRDResponseCommand, bool>
{
    private readonly IJobTaskDetailRepository jobTaskDetailRepository;
    private readonly IEventBus eventBus;
    private readonly IMediatorHandler bus;

    public HandleRDResponseCommandHandler(IJobTaskDetailRepository jobTaskDetailRepository, IEventBus eventBus, IMediatorHandler bus)
    {
        this.jobTaskDetailRepository = jobTaskDetailRepository;
        this.eventBus = eventBus;
        this.bus = bus;
    }

    // No RD answer yet: never sent status, waiting, or sent again.
    internal static bool IsAwaitingRd(JobTaskDetail detail) =>
        detail.RdstatusId is null or (int)TransferRdStatus.Waiting or (int)TransferRdStatus.ReProcess;

    internal static async Task<JobTaskDetail> FindAsync(IJobTaskDetailRepository repository, IMediatorHandler bus, string commandName,
        string etaxNo, string documentNo, CancellationToken cancellationToken)
    {
        var detail = await repository.GetAll().AsNoTracking()
            .FirstOrDefaultAsync(d => d.EtaxNo == etaxNo && d.DocumentNo == documentNo, cancellationToken);
        if (detail == null)
        {
            await bus.RaiseEvent(new DomainNotification(commandName, $"Document {documentNo} of job {etaxNo} not found"));
        }

        return detail;
    }

    public async Task<bool> Handle(HandleRDResponseCommand request, CancellationToken cancellationToken)
    {
        var detail = await FindAsync(jobTaskDetailRepository, bus, nameof(HandleRDResponseCommand), request.EtaxNo, request.DocumentNo, cancellationToken);
        if (detail == null)
        {
            return false;
        }

        if (IsAwaitingRd(detail))
        {
            await eventBus.PublishAsync(new RegenerateXmlEvent(detail.EtaxNo, detail.DocumentNo));
        }

        return true;
    }
}
