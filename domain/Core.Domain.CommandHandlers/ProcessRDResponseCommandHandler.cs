using MediatR;

namespace valdaRia.Core.Domain.CommandHandlers;

public class ProcessRDResponseCommandHandler : IRequestHandler<ProcessRDResponseCommand, bool>
{
    public Task<bool> Handle(ProcessRDResponseCommand request, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("A6");
    }
}
