// Stand-in web server for the outside servers: Dynamics 365 Business Central API v2.0 (companies,
// webhook subscriptions). Accepts the tokens the Microsoft login stand-in issued; the tenant comes
// from the token. Companies are the ones a test or the JSON file gave for the tenant.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class BusinessCentralStandIn
{
    private static readonly Regex CompanyInResource = new(@"companies\(([^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private readonly object gate = new();
    private readonly SignInStandIn signIn;
    private readonly Dictionary<string, List<JObject>> companies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<BusinessCentralSubscription> subscriptions = new();

    public BusinessCentralStandIn(SignInStandIn signIn)
    {
        this.signIn = signIn;
    }

    /// <summary>Adds a company (shape of D365Company: id, name, displayName, ...) to a tenant.</summary>
    public void AddCompany(string tenantId, object company)
    {
        var json = StandInHttp.ToJObject(company);
        lock (gate)
        {
            if (!companies.TryGetValue(tenantId, out var list))
            {
                companies[tenantId] = list = new List<JObject>();
            }

            list.Add(json);
        }
    }

    /// <summary>Active subscriptions (not deleted), oldest first.</summary>
    public IReadOnlyList<BusinessCentralSubscription> Subscriptions
    {
        get { lock (gate) { return subscriptions.Where(s => s.DeletedAt == null).ToList(); } }
    }

    /// <summary>Every subscription ever created, deleted ones included.</summary>
    public IReadOnlyList<BusinessCentralSubscription> AllSubscriptions
    {
        get { lock (gate) { return subscriptions.ToList(); } }
    }

    public void Reset()
    {
        lock (gate)
        {
            companies.Clear();
            subscriptions.Clear();
        }
    }

    /// <summary>{"companies": {"tenantId": [company, ...]}}</summary>
    internal void Load(JObject section)
    {
        if (StandInHttp.Get(section, "companies") is JObject tenants)
        {
            foreach (var tenant in tenants.Properties())
            {
                foreach (var company in tenant.Value.OfType<JObject>())
                {
                    AddCompany(tenant.Name, company);
                }
            }
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/businesscentral/api/v2.0/companies", (HttpRequest request) =>
        {
            var token = Token(request);
            if (token == null)
            {
                return Unauthorized();
            }

            List<JObject> list;
            lock (gate)
            {
                list = companies.TryGetValue(token.TenantId ?? "", out var found) ? found.Select(c => (JObject)c.DeepClone()).ToList() : new List<JObject>();
            }

            return StandInHttp.Json(new Dictionary<string, object> { ["value"] = list });
        });

        app.MapGet("/businesscentral/api/v2.0/subscriptions", (HttpRequest request) =>
        {
            var token = Token(request);
            if (token == null)
            {
                return Unauthorized();
            }

            List<object> list;
            lock (gate)
            {
                list = subscriptions.Where(s => s.DeletedAt == null && s.TenantId == token.TenantId).Select(ToJson).ToList();
            }

            return StandInHttp.Json(new Dictionary<string, object> { ["value"] = list });
        });

        app.MapPost("/businesscentral/api/v2.0/subscriptions", async (HttpRequest request) =>
        {
            var token = Token(request);
            if (token == null)
            {
                return Unauthorized();
            }

            var body = await StandInHttp.ReadJsonAsync(request);
            var notificationUrl = StandInHttp.GetString(body, "notificationUrl");
            var resource = StandInHttp.GetString(body, "resource");
            if (string.IsNullOrWhiteSpace(notificationUrl) || string.IsNullOrWhiteSpace(resource))
            {
                return Error("BadRequest", "notificationUrl and resource are required.", StatusCodes.Status400BadRequest);
            }

            var companyMatch = CompanyInResource.Match(resource);
            bool knownCompany;
            lock (gate)
            {
                knownCompany = companyMatch.Success
                    && companies.TryGetValue(token.TenantId ?? "", out var list)
                    && list.Any(c => string.Equals(StandInHttp.GetString(c, "id"), companyMatch.Groups[1].Value.Trim('\''), StringComparison.OrdinalIgnoreCase));
            }

            if (!knownCompany)
            {
                return Error("BadRequest_ResourceNotFound", $"The resource '{resource}' was not found.", StatusCodes.Status400BadRequest);
            }

            // Business Central first posts a validationToken to notificationUrl, which must echo
            // it back before the subscription is created. It then posts change notifications
            // there. This stub does neither and never calls notificationUrl.
            var subscription = new BusinessCentralSubscription
            {
                SubscriptionId = Guid.NewGuid().ToString("N"),
                ETag = $"W/\"{Guid.NewGuid():N}\"",
                TenantId = token.TenantId,
                ClientId = token.ClientId,
                NotificationUrl = notificationUrl,
                Resource = resource,
                ClientState = StandInHttp.GetString(body, "clientState"),
                // Business Central webhook subscriptions expire after three days unless renewed.
                ExpirationDateTime = DateTime.UtcNow.AddDays(3),
            };

            lock (gate) { subscriptions.Add(subscription); }
            return StandInHttp.Json(ToJson(subscription), StatusCodes.Status201Created);
        });

        app.MapDelete("/businesscentral/api/v2.0/subscriptions('{subscriptionId}')", (HttpRequest request, string subscriptionId) =>
        {
            var token = Token(request);
            if (token == null)
            {
                return Unauthorized();
            }

            var ifMatch = StandInHttp.Header(request, "If-Match");
            lock (gate)
            {
                var subscription = subscriptions.FirstOrDefault(s => s.DeletedAt == null && s.SubscriptionId == subscriptionId && s.TenantId == token.TenantId);
                if (subscription == null)
                {
                    return Error("BadRequest_NotFound", $"The subscription '{subscriptionId}' does not exist.", StatusCodes.Status404NotFound);
                }

                if (ifMatch != "*" && ifMatch != subscription.ETag)
                {
                    return Error("Request_EntityChanged", "Could not process the request because the If-Match value does not match the current ETag.", StatusCodes.Status412PreconditionFailed);
                }

                subscription.DeletedAt = DateTime.UtcNow;
            }

            return Results.NoContent();
        });
    }

    private IssuedToken Token(HttpRequest request)
        => signIn.Find(StandInHttp.BearerToken(request), SignInStandIn.MicrosoftLogin);

    private static object ToJson(BusinessCentralSubscription s) => new Dictionary<string, object>
    {
        ["@odata.etag"] = s.ETag,
        ["subscriptionId"] = s.SubscriptionId,
        ["notificationUrl"] = s.NotificationUrl,
        ["resource"] = s.Resource,
        ["clientState"] = s.ClientState,
        ["expirationDateTime"] = s.ExpirationDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
    };

    private static IResult Unauthorized()
        => Error("Authentication_InvalidCredentials", "The credentials provided are incorrect.", StatusCodes.Status401Unauthorized);

    private static IResult Error(string code, string message, int statusCode)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message },
        }, statusCode);
}
