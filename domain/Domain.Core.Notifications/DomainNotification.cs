/*
 * MediatR notification carrying a key/value message. The constructor stamps a new Guid and the
 * local time (DateTime.Now), and private setters fix all four values once it is built.
 */
using MediatR;

namespace valdaRia.Domain.Core.Notifications;

public class DomainNotification : INotification
{
    public DomainNotification(string key, string value)
    {
        DomainNotificationId = Guid.NewGuid();
        Key = key;
        Value = value;
        Timestamp = DateTime.Now;
    }

    public Guid DomainNotificationId { get; private set; }
    public string Key { get; private set; }
    public string Value { get; private set; }
    public DateTime Timestamp { get; private set; }
}
