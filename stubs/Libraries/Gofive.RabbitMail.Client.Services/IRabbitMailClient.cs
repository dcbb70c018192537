// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
using Gofive.RabbitMail.Client.Models;

namespace Gofive.RabbitMail.Client.Services;

public interface IRabbitMailClient
{
    /// <summary>Sends an HTML mail; a refused send gives IsSuccess false, a transport failure throws.</summary>
    Task<RabbitMailResponse> SendHtml(RabbitMailCustomBody body);
}
