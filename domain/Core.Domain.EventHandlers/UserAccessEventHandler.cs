/*
 * Sets a user's DateLastLogin to the time in the event and saves it through the repository; a
 * blank user id returns before any repository call is made.
 */
using EventBus.Abstractions;

namespace valdaRia.Core.Domain.EventHandlers;

// Records the user's last login; an unknown user is ignored.
public class UserAccessEventHandler : IIntegrationEventHandler<UpdateUserLastLoginEvent>
{
    private readonly IUserRepository userRepository;

    public UserAccessEventHandler(IUserRepository userRepository)
    {
        this.userRepository = userRepository;
    }

    public async Task Handle(UpdateUserLastLoginEvent @event)
    {
        if (string.IsNullOrWhiteSpace(@event.UserId))
        {
            return;
        }

        var user = await userRepository.GetByIdAsync(@event.UserId);
        if (user == null)
        {
            return;
        }

        // The event's time replaces the stored one as given, even when it is earlier.
        user.DateLastLogin = @event.DateLastLogin;
        userRepository.Update(user);
        await userRepository.SaveChangesAsync();
    }
}
