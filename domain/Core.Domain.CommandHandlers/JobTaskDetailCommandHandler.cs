/*
 * Stores the RD conversation id on the job task detail identified by EtaxNo and DocumentNo; when
 * no detail matches, it raises a domain notification and returns false. ProcessRdCommandHandler
 * sends this command after a successful RD status update.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain.CommandHandlers;

public class JobTaskDetailCommandHandler : IRequestHandler<SetJobTaskDetailConversationIdCommand, bool>
{
    private readonly IJobTaskDetailRepository jobTaskDetailRepository;
    private readonly IMediatorHandler bus;

    public JobTaskDetailCommandHandler(IJobTaskDetailRepository jobTaskDetailRepository, IMediatorHandler bus)
    {
        this.jobTaskDetailRepository = jobTaskDetailRepository;
        this.bus = bus;
    }

    public async Task<bool> Handle(SetJobTaskDetailConversationIdCommand request, CancellationToken cancellationToken)
    {
        // The query is tracked, so the assignment below is persisted by SaveChangesAsync;
        // together, EtaxNo and DocumentNo pick the row.
        var detail = await jobTaskDetailRepository.GetAll()
            .FirstOrDefaultAsync(x => x.EtaxNo == request.EtaxNo && x.DocumentNo == request.DocumentNo, cancellationToken);
        if (detail == null)
        {
            await bus.RaiseEvent(new DomainNotification(nameof(SetJobTaskDetailConversationIdCommand),
                $"Document {request.DocumentNo} of job {request.EtaxNo} not found"));
            return false;
        }

        // This replaces any earlier conversation id with whatever the command carries, with no
        // check here for blank values.
        detail.ConversationId = request.ConversationId;
        await jobTaskDetailRepository.SaveChangesAsync();
        return true;
    }
}
