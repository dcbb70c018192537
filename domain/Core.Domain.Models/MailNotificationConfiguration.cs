namespace valdaRia.Core.Domain.Models;

// Bound from the "MailNotificationConfiguration" section: the RabbitMail HTTP API (Endpoint,
// ApiKey), the web page linked from failed-delivery alert mails, and the DNS server (UDP) that
// the custom sender domain check asks.
public class MailNotificationConfiguration
{
    public string DnsServer { get; set; } = "127.0.0.1";
    public int DnsServerPort { get; set; } = 53;
    public string Endpoint { get; set; }
    public string ApiKey { get; set; }
    public string MailDeliveryUrl { get; set; }
}
