/*
 * Names a user id and a login time; UserAccessEventHandler writes that time to the user and skips
 * blank ids.
 */
using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

public record UpdateUserLastLoginEvent : IntegrationEvent
{
    public UpdateUserLastLoginEvent()
    {
    }

    public UpdateUserLastLoginEvent(string userId, DateTime dateLastLogin)
    {
        UserId = userId;
        DateLastLogin = dateLastLogin;
    }

    public string UserId { get; set; }
    public DateTime DateLastLogin { get; set; }
}
