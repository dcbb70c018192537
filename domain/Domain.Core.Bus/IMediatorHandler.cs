/*
 * Sends commands that answer with a bool and raises notifications; InMemoryBus implements it
 * through MediatR.
 */
using MediatR;

namespace valdaRia.Domain.Core.Bus;

public interface IMediatorHandler
{
    Task<bool> SendCommand<T>(T command) where T : IRequest<bool>;
    Task RaiseEvent<T>(T @event) where T : INotification;
}
