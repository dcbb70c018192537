using EventBus.Events;

namespace valdaRia.Delivery.Domain.IntegrationEvents;

// A signed-in user's profile as the HR service reported it, to be stored in the Users table.
public record UpdateUserEvent : IntegrationEvent
{
    public UpdateUserEvent()
    {
    }

    public UpdateUserEvent(UserDto user)
    {
        User = user;
    }

    public UserDto User { get; set; }
}
