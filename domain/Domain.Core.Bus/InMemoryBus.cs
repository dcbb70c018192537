using MediatR;

namespace valdaRia.Domain.Core.Bus;

// Commands go to their IRequestHandler through MediatR. Domain notifications go to the scope's
// IDomainNotificationHandler, so the notifications of one scope stay together; other events are
// published through MediatR.
public class InMemoryBus : IMediatorHandler
{
    private readonly IMediator mediator;
    private readonly IDomainNotificationHandler notifications;

    public InMemoryBus(IMediator mediator, IDomainNotificationHandler notifications)
    {
        this.mediator = mediator;
        this.notifications = notifications;
    }

    public Task<bool> SendCommand<T>(T command) where T : IRequest<bool>
    {
        return mediator.Send(command);
    }

    public Task RaiseEvent<T>(T @event) where T : INotification
    {
        if (@event is DomainNotification notification)
        {
            return notifications.Handle(notification, CancellationToken.None);
        }

        return mediator.Publish(@event);
    }
}
