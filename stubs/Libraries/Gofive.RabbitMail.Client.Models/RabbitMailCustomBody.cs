// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
using Gofive.RabbitMail.Client.Common;

namespace Gofive.RabbitMail.Client.Models;

/// <summary>A ready-made HTML mail (TemplateContent is the body).</summary>
public class RabbitMailCustomBody
{
    public SenderId SenderId { get; set; }

    public string Subject { get; set; }

    public string FromEmail { get; set; }

    public string FromName { get; set; }

    public List<string> ToEmails { get; set; } = new();

    public string ReplyToEmail { get; set; }

    public string TemplateContent { get; set; }

    public List<EmailAttachment> Attachments { get; set; }

    /// <summary>URL RabbitMail calls back with the delivery status.</summary>
    public string CallbackUrl { get; set; }
}
