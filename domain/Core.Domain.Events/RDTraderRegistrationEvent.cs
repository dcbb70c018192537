/*
 * Integration event carrying one TraderRegistration, which the RD gateway handler passes unchanged
 * into ProcessTraderRegisterCommand.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

public record RDTraderRegistrationEvent : IntegrationEvent
{
    public RDTraderRegistrationEvent()
    {
    }

    public RDTraderRegistrationEvent(TraderRegistration traderRegistration)
    {
        TraderRegistration = traderRegistration;
    }

    public TraderRegistration TraderRegistration { get; set; }
}
