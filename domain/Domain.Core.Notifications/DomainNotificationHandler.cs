/*
 * MediatR handler that appends each published DomainNotification to an in-memory list. Callers
 * then check HasNotifications or read GetNotifications, and Dispose swaps in an empty list.
 */
namespace valdaRia.Domain.Core.Notifications;

// Collects the domain notifications raised in one scope.
public class DomainNotificationHandler : IDomainNotificationHandler, IDisposable
{
    private List<DomainNotification> notifications = new();

    public Task Handle(DomainNotification notification, CancellationToken cancellationToken)
    {
        notifications.Add(notification);
        return Task.CompletedTask;
    }

    public virtual List<DomainNotification> GetNotifications()
    {
        // Returns the field itself, so callers see and can change the live list.
        return notifications;
    }

    public virtual bool HasNotifications()
    {
        return GetNotifications().Any();
    }

    public void Dispose()
    {
        notifications = new List<DomainNotification>();
    }
}
