using MediatR;

namespace valdaRia.Core.Domain.CommandHandlers;

// Eight hours after a document went to RD: when RD has still not answered, the document's RD
// status becomes Failed. An answered or skipped document keeps its status.
public class ProcessRDResponseCommandHandler : IRequestHandler<ProcessRDResponseCommand, bool>
{
    private readonly IJobTaskDetailRepository jobTaskDetailRepository;
    private readonly IMediatorHandler bus;

    public ProcessRDResponseCommandHandler(IJobTaskDetailRepository jobTaskDetailRepository, IMediatorHandler bus)
    {
        this.jobTaskDetailRepository = jobTaskDetailRepository;
        this.bus = bus;
    }

    public async Task<bool> Handle(ProcessRDResponseCommand request, CancellationToken cancellationToken)
    {
        var detail = await HandleRDResponseCommandHandler.FindAsync(jobTaskDetailRepository, bus, nameof(ProcessRDResponseCommand),
            request.EtaxNo, request.DocumentNo, cancellationToken);
        if (detail == null)
        {
            return false;
        }

        if (HandleRDResponseCommandHandler.IsAwaitingRd(detail))
        {
            await jobTaskDetailRepository.UpdateRDStatusAsync(detail.EtaxNo, detail.DocumentNo, TransferRdStatus.Failed);
        }

        return true;
    }
}
