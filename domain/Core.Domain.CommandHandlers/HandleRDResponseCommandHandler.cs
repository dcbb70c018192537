using MediatR;

namespace valdaRia.Core.Domain.CommandHandlers;

public class HandleRDResponseCommandHandler : IRequestHandler<HandleRDResponseCommand, bool>
{
    public Task<bool> Handle(HandleRDResponseCommand request, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("A6");
    }
}
