/*
 * Wraps an RdProfile reported by the RD gateway; the handler rejects it when it is null or has a
 * blank ProfileCode.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class ProcessInformStatusCommand : IRequest<bool>
{
    public ProcessInformStatusCommand()
    {
    }

    public ProcessInformStatusCommand(RdProfile rdProfile)
    {
        RdProfile = rdProfile;
    }

    public RdProfile RdProfile { get; set; }
}
