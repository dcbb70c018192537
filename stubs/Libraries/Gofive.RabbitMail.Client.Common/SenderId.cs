// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
namespace Gofive.RabbitMail.Client.Common;

public enum SenderId
{
    Shared = 0,
}
