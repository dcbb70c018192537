using Gofive.RabbitMail.Client.Common;

namespace valdaRia.Domain.Core.Models;

// Delivery report posted by the mail provider for one sent mail.
public class RabbitMailCallback
{
    public RabbitMailStatus StatusCode { get; set; }
    public string ErrorMessage { get; set; }
    public RabbitMailCallbackData Data { get; set; }
}
