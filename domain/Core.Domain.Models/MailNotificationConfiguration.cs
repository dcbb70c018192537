namespace valdaRia.Core.Domain.Models;

// Bound from the "MailNotificationConfiguration" section: the RabbitMail HTTP API (Endpoint,
// ApiKey) and the web page linked from failed-delivery alert mails.
public class MailNotificationConfiguration
{
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string MailDeliveryUrl { get; set; }
}
