// Stand-in web server for the outside servers: the Gofive Client Portal billing API (current
// subscription, Gofive credit balance, pay). Billing state is BillingState.Instance, shared with the
// in-process ClientPortalService stand-in: "no subscription, balance 0, payment refused" until set.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.Billing;

namespace valdaRia.Stubs.Services.StandIn;

public class ClientPortalStandIn
{
    public const string SuccessCode = "1000";
    public const string ApiKeyHeader = "X-API-KEY";

    private readonly object gate = new();
    private readonly Dictionary<string, int> tokenClients = new(StringComparer.Ordinal);

    public BillingState Billing => BillingState.Instance;

    /// <summary>When set, an X-API-KEY header must equal it; when null, any non-empty key is accepted.</summary>
    public string ApiKey { get; set; }

    /// <summary>Tells the portal which client a user's bearer token belongs to.</summary>
    public void SetClientForToken(string accessToken, int clientId)
    {
        lock (gate) { tokenClients[accessToken] = clientId; }
    }

    public int? ClientOfToken(string accessToken)
    {
        if (accessToken == null)
        {
            return null;
        }

        lock (gate)
        {
            return tokenClients.TryGetValue(accessToken, out var clientId) ? clientId : null;
        }
    }

    /// <summary>Forgets the tokens and the api key, and resets the shared billing state.</summary>
    public void Reset()
    {
        lock (gate) { tokenClients.Clear(); }
        ApiKey = null;
        Billing.Reset();
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/clientportal/Subscriptions/current", (HttpRequest request, int? productId) =>
        {
            var clientId = ClientOfToken(StandInHttp.BearerToken(request));
            if (clientId == null)
            {
                return Answer("401", "Unauthorized", null, StatusCodes.Status401Unauthorized);
            }

            var subscription = Billing.GetSubscription(productId ?? BillingState.ValdaRiaProductId, clientId.Value);
            return Answer(SuccessCode, subscription == null ? "No subscription" : "Success", subscription);
        });

        app.MapGet("/clientportal/v2/gofivecredit/{refClientId:int}/balance", (HttpRequest request, int refClientId, int? productId) =>
        {
            var denied = Authorize(request, refClientId);
            if (denied != null)
            {
                return denied;
            }

            return Answer(SuccessCode, "Success", new CoinBalanceModel { Amount = Billing.GetBalance(refClientId) });
        });

        app.MapPost("/clientportal/v2/gofivecredit/{refClientId:int}/pay", async (HttpRequest request, int refClientId) =>
        {
            var denied = Authorize(request, refClientId);
            if (denied != null)
            {
                return denied;
            }

            var body = await StandInHttp.ReadJsonAsync(request);
            CoinPaymentClientPortalRequestModel payRequest;
            try
            {
                payRequest = body?.ToObject<CoinPaymentClientPortalRequestModel>();
            }
            catch (JsonException)
            {
                payRequest = null;
            }

            if (payRequest == null)
            {
                return Answer("4000", "Invalid payment request", null, StatusCodes.Status400BadRequest);
            }

            var payment = Billing.Pay(refClientId, payRequest.FromProduct, payRequest.PaymentItems, payRequest.Remark);
            return payment.Accepted
                ? Answer(SuccessCode, "Success", new CoinBalanceModel { Amount = payment.BalanceAfter })
                : Answer("4001", payment.RefusalReason, null);
        });
    }

    /// <summary>An X-API-KEY (internal call) or a bearer token registered for this client.</summary>
    private IResult Authorize(HttpRequest request, int clientId)
    {
        var apiKey = StandInHttp.Header(request, ApiKeyHeader);
        if (apiKey != null)
        {
            return string.IsNullOrEmpty(ApiKey) || apiKey == ApiKey
                ? null
                : Answer("401", "Invalid API key", null, StatusCodes.Status401Unauthorized);
        }

        var tokenClient = ClientOfToken(StandInHttp.BearerToken(request));
        if (tokenClient == null)
        {
            return Answer("401", "Unauthorized", null, StatusCodes.Status401Unauthorized);
        }

        return tokenClient == clientId
            ? null
            : Answer("403", "The token does not belong to this client", null, StatusCodes.Status403Forbidden);
    }

    private static IResult Answer(string code, string description, object data, int statusCode = StatusCodes.Status200OK)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["status"] = new Dictionary<string, object> { ["code"] = code, ["description"] = description },
            ["data"] = data,
        }, statusCode);
}
