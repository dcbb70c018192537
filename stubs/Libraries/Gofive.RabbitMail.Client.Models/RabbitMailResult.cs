// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
namespace Gofive.RabbitMail.Client.Models;

/// <summary>Body of a RabbitMail API answer: {"isSuccess": ..., "message": ..., "data": ...}.</summary>
public class RabbitMailResult<T>
{
    public bool IsSuccess { get; set; }

    public string Message { get; set; }

    public T Data { get; set; }
}
