/*
 * Sets the job order number of the job task found by its EtaxNo; when no job matches, it raises a
 * domain notification and returns false.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain.CommandHandlers;

public class JobTaskCommandHandler : IRequestHandler<SetJobTaskJobOrderNoCommand, bool>
{
    private readonly IJobTaskRepository jobTaskRepository;
    private readonly IMediatorHandler bus;

    public JobTaskCommandHandler(IJobTaskRepository jobTaskRepository, IMediatorHandler bus)
    {
        this.jobTaskRepository = jobTaskRepository;
        this.bus = bus;
    }

    public async Task<bool> Handle(SetJobTaskJobOrderNoCommand request, CancellationToken cancellationToken)
    {
        // The query is tracked, so assigning JobOrderNo and saving writes the change; if several
        // rows share an EtaxNo, only the first one found is updated.
        var jobTask = await jobTaskRepository.GetAll()
            .FirstOrDefaultAsync(x => x.EtaxNo == request.EtaxNo, cancellationToken);
        if (jobTask == null)
        {
            await bus.RaiseEvent(new DomainNotification(nameof(SetJobTaskJobOrderNoCommand), $"Job {request.EtaxNo} not found"));
            return false;
        }

        jobTask.JobOrderNo = request.JobOrderNo;
        await jobTaskRepository.SaveChangesAsync();
        return true;
    }
}
