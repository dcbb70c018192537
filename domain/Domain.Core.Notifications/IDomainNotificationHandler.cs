/*
 * MediatR handler contract that also exposes the notifications it has collected.
 */
using MediatR;

namespace valdaRia.Domain.Core.Notifications;

public interface IDomainNotificationHandler : INotificationHandler<DomainNotification>
{
    List<DomainNotification> GetNotifications();
    bool HasNotifications();
}
