// Stand-in web server for the outside servers: one mail the RabbitMail stand-in accepted.
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class SentMail
{
    public string MessageId { get; set; }
    public string ApiKey { get; set; }
    public List<string> To { get; set; } = new();
    public string Subject { get; set; }
    public string FromEmail { get; set; }
    public string FromName { get; set; }
    public string ReplyTo { get; set; }
    /// <summary>The HTML body of a ready-made mail (TemplateContent); null for a template mail.</summary>
    public string Html { get; set; }
    /// <summary>The RabbitMail template of a template mail (RabbitMailObject); null for a ready-made mail.</summary>
    public int? TemplateId { get; set; }
    public string Language { get; set; }
    /// <summary>The template data of a template mail.</summary>
    public JToken Data { get; set; }
    public string CallbackUrl { get; set; }
    public int AttachmentCount { get; set; }
    /// <summary>The body as posted.</summary>
    public JObject Raw { get; set; }
    public DateTimeOffset Time { get; set; }
}
