// Stand-in web server for the outside servers: the RabbitMail HTTP API (messages/send, domains).
// Keeps every accepted mail and registered domain for tests to read. Answers {"isSuccess","message","data"}.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class RabbitMailStandIn
{
    public const string ApiKeyHeader = "ApiKey";

    private readonly object gate = new();
    private readonly List<SentMail> mails = new();
    private readonly List<string> domains = new();

    /// <summary>When set, requests must carry it in the ApiKey header (else 401).</summary>
    public string ApiKey { get; set; }

    public IReadOnlyList<SentMail> Mails
    {
        get { lock (gate) { return mails.ToList(); } }
    }

    public IReadOnlyList<string> Domains
    {
        get { lock (gate) { return domains.ToList(); } }
    }

    /// <summary>The mails sent to this address (case-insensitive), oldest first.</summary>
    public IReadOnlyList<SentMail> MailsTo(string address)
    {
        lock (gate)
        {
            return mails.Where(m => m.To.Any(t => string.Equals(t, address, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            mails.Clear();
            domains.Clear();
            ApiKey = null;
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/rabbitmail/messages/send", async (HttpRequest request) =>
        {
            if (!Authorized(request))
            {
                return Unauthorized();
            }

            var body = await StandInHttp.ReadJsonAsync(request);
            if (body == null)
            {
                return Answer(false, "The body must be a JSON object.", null, StatusCodes.Status400BadRequest);
            }

            var mail = ReadMail(body);
            mail.ApiKey = StandInHttp.Header(request, ApiKeyHeader);
            if (mail.To.Count == 0)
            {
                return Answer(false, "At least one recipient is required.", null);
            }

            if (string.IsNullOrWhiteSpace(mail.FromEmail))
            {
                return Answer(false, "FromEmail is required.", null);
            }

            if (mail.Html == null && mail.TemplateId == null)
            {
                return Answer(false, "Either TemplateContent or TemplateId is required.", null);
            }

            lock (gate) { mails.Add(mail); }
            return Answer(true, "Queued", new Dictionary<string, object> { ["messageId"] = mail.MessageId });
        });

        app.MapPost("/rabbitmail/domains", async (HttpRequest request) =>
        {
            if (!Authorized(request))
            {
                return Unauthorized();
            }

            var body = await StandInHttp.ReadJsonAsync(request);
            var name = StandInHttp.GetString(body, "name")?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return Answer(false, "The domain name is required.", null, StatusCodes.Status400BadRequest);
            }

            bool added;
            lock (gate)
            {
                added = !domains.Contains(name, StringComparer.OrdinalIgnoreCase);
                if (added)
                {
                    domains.Add(name);
                }
            }

            return Answer(true, added ? "Domain registered" : "Domain already registered", new Dictionary<string, object> { ["name"] = name });
        });

        app.MapGet("/rabbitmail/domains", (HttpRequest request) =>
            Authorized(request) ? Answer(true, "Success", Domains) : Unauthorized());
    }

    private bool Authorized(HttpRequest request)
        => string.IsNullOrEmpty(ApiKey) || StandInHttp.Header(request, ApiKeyHeader) == ApiKey;

    private static IResult Unauthorized()
        => Answer(false, "Invalid ApiKey.", null, StatusCodes.Status401Unauthorized);

    private static IResult Answer(bool isSuccess, string message, object data, int statusCode = StatusCodes.Status200OK)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["isSuccess"] = isSuccess,
            ["message"] = message,
            ["data"] = data,
        }, statusCode);

    /// <summary>Reads both shapes: a ready-made mail (RabbitMailCustomBody) and a template mail (RabbitMailObject).</summary>
    private static SentMail ReadMail(JObject body)
    {
        var mail = new SentMail
        {
            MessageId = Guid.NewGuid().ToString("N"),
            Subject = StandInHttp.GetString(body, "subject"),
            FromEmail = StandInHttp.GetString(body, "fromEmail"),
            FromName = StandInHttp.GetString(body, "fromName"),
            ReplyTo = StandInHttp.GetString(body, "replyToEmail"),
            Html = StandInHttp.GetString(body, "templateContent"),
            Language = StandInHttp.GetString(body, "language"),
            CallbackUrl = StandInHttp.GetString(body, "callbackUrl"),
            Data = StandInHttp.Get(body, "data")?.DeepClone(),
            Raw = (JObject)body.DeepClone(),
            Time = DateTimeOffset.UtcNow,
        };

        if (StandInHttp.Get(body, "toEmails") is JArray toEmails)
        {
            mail.To.AddRange(toEmails.Where(t => t.Type == JTokenType.String).Select(t => t.ToString()).Where(t => !string.IsNullOrWhiteSpace(t)));
        }

        var toEmail = StandInHttp.GetString(body, "toEmail");
        if (!string.IsNullOrWhiteSpace(toEmail))
        {
            mail.To.Add(toEmail);
        }

        var templateId = StandInHttp.Get(body, "templateId");
        if (templateId != null && templateId.Type == JTokenType.Integer && mail.Html == null)
        {
            mail.TemplateId = templateId.Value<int>();
        }

        if (StandInHttp.Get(body, "attachments") is JArray attachments)
        {
            mail.AttachmentCount = attachments.Count;
        }

        return mail;
    }
}
