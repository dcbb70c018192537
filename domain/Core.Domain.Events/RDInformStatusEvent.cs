using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// The RD gateway informs that a profile was registered; the profile is stored as sent.
public record RDInformStatusEvent : IntegrationEvent
{
    public RDInformStatusEvent()
    {
    }

    public RDInformStatusEvent(RdProfile rdProfile)
    {
        RdProfile = rdProfile;
    }

    public RdProfile RdProfile { get; set; }
}
