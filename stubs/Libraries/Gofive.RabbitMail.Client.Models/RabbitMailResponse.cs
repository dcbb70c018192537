// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
namespace Gofive.RabbitMail.Client.Models;

public class RabbitMailResponse
{
    public bool IsSuccess { get; set; }

    public string Message { get; set; }
}
