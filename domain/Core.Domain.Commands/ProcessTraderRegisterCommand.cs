/*
 * Wraps a TraderRegistration from the RD gateway; the handler stores it as a new row and rejects
 * it without a ProfileCode.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class ProcessTraderRegisterCommand : IRequest<bool>
{
    public ProcessTraderRegisterCommand()
    {
    }

    public ProcessTraderRegisterCommand(TraderRegistration traderRegistration)
    {
        TraderRegistration = traderRegistration;
    }

    public TraderRegistration TraderRegistration { get; set; }
}
