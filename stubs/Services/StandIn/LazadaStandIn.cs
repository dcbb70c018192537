// Stand-in web server for the outside servers: the Lazada Open Platform REST paths the application
// calls (order, order items, finance transaction details, seller vouchers, token refresh). Sellers,
// tokens, orders, items, transactions and vouchers are the ones a test or the JSON file gave (shapes:
// LazadaOrder, LazadaOrderItem, LazadaTransactionDetail, LazadaSellerVoucher). LazadaSettings.BaseUrl
// is "{server}/lazada/rest".
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class LazadaStandIn
{
    public const string Prefix = "/lazada/rest";
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromDays(7);
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private readonly object gate = new();
    private readonly Dictionary<string, Seller> sellers = new(StringComparer.Ordinal);

    /// <summary>When set, the app_key query value must equal it.</summary>
    public string AppKey { get; set; }

    /// <summary>When set, the "sign" query value is checked (uppercase HMAC-SHA256 with this secret).</summary>
    public string AppSecret { get; set; }

    /// <summary>Adds a seller (or replaces its tokens); the access token is valid for seven days.</summary>
    public void AddSeller(string sellerId, string accessToken, string refreshToken, string account = null)
    {
        lock (gate)
        {
            var seller = GetOrAddSeller(sellerId);
            seller.AccessToken = accessToken;
            seller.RefreshToken = refreshToken;
            seller.Account = account ?? seller.Account;
            seller.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
        }
    }

    /// <summary>The seller's current tokens (they change when the application refreshes them), or null.</summary>
    public (string AccessToken, string RefreshToken)? GetTokens(string sellerId)
    {
        lock (gate)
        {
            return sellers.TryGetValue(sellerId, out var seller) ? (seller.AccessToken, seller.RefreshToken) : null;
        }
    }

    /// <summary>Makes the seller's access token invalid, so the next call answers IllegalAccessToken.</summary>
    public void ExpireAccessToken(string sellerId)
    {
        lock (gate)
        {
            if (sellers.TryGetValue(sellerId, out var seller))
            {
                seller.AccessTokenExpiresAt = DateTimeOffset.MinValue;
            }
        }
    }

    /// <summary>Adds or replaces an order (shape of LazadaOrder, keyed by its order_id).</summary>
    public void AddOrder(string sellerId, object order)
    {
        var json = StandInHttp.ToJObject(order);
        var orderId = StandInHttp.GetString(json, "order_id") ?? throw new ArgumentException("The order has no order_id.", nameof(order));
        lock (gate) { GetOrAddSeller(sellerId).Orders[orderId] = json; }
    }

    /// <summary>Adds an item (shape of LazadaOrderItem) to the order given by its order_id.</summary>
    public void AddOrderItem(string sellerId, object item)
    {
        var json = StandInHttp.ToJObject(item);
        var orderId = StandInHttp.GetString(json, "order_id") ?? throw new ArgumentException("The item has no order_id.", nameof(item));
        lock (gate) { AddTo(GetOrAddSeller(sellerId).Items, orderId, json); }
    }

    /// <summary>Adds a finance transaction (shape of LazadaTransactionDetail) to the order given by its order_no.</summary>
    public void AddTransaction(string sellerId, object transaction)
    {
        var json = StandInHttp.ToJObject(transaction);
        var orderNo = StandInHttp.GetString(json, "order_no") ?? throw new ArgumentException("The transaction has no order_no.", nameof(transaction));
        lock (gate) { AddTo(GetOrAddSeller(sellerId).Transactions, orderNo, json); }
    }

    /// <summary>Adds a seller voucher (shape of LazadaSellerVoucher) of a voucher type.</summary>
    public void AddVoucher(string sellerId, string voucherType, object voucher)
    {
        var json = StandInHttp.ToJObject(voucher);
        lock (gate) { AddTo(GetOrAddSeller(sellerId).Vouchers, voucherType, json); }
    }

    public void Reset()
    {
        lock (gate) { sellers.Clear(); }
        AppKey = null;
        AppSecret = null;
    }

    /// <summary>
    /// {"appKey", "appSecret", "sellers": [{"sellerId", "accessToken", "refreshToken", "account",
    /// "orders": [...], "items": [...], "transactions": [...], "vouchers": {"type": [...]}}]}
    /// </summary>
    internal void Load(JObject section)
    {
        if (section == null)
        {
            return;
        }

        AppKey = StandInHttp.GetString(section, "appKey") ?? AppKey;
        AppSecret = StandInHttp.GetString(section, "appSecret") ?? AppSecret;
        if (StandInHttp.Get(section, "sellers") is not JArray sellerList)
        {
            return;
        }

        foreach (var seller in sellerList.OfType<JObject>())
        {
            var sellerId = StandInHttp.GetString(seller, "sellerId");
            AddSeller(sellerId, StandInHttp.GetString(seller, "accessToken"), StandInHttp.GetString(seller, "refreshToken"), StandInHttp.GetString(seller, "account"));
            foreach (var order in (StandInHttp.Get(seller, "orders") as JArray ?? new JArray()).OfType<JObject>())
            {
                AddOrder(sellerId, order);
            }

            foreach (var item in (StandInHttp.Get(seller, "items") as JArray ?? new JArray()).OfType<JObject>())
            {
                AddOrderItem(sellerId, item);
            }

            foreach (var transaction in (StandInHttp.Get(seller, "transactions") as JArray ?? new JArray()).OfType<JObject>())
            {
                AddTransaction(sellerId, transaction);
            }

            if (StandInHttp.Get(seller, "vouchers") is JObject vouchers)
            {
                foreach (var type in vouchers.Properties())
                {
                    foreach (var voucher in type.Value.OfType<JObject>())
                    {
                        AddVoucher(sellerId, type.Name, voucher);
                    }
                }
            }
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet(Prefix + "/order/get", (HttpRequest request) =>
        {
            if (CheckSellerCall(request, out var seller) is { } error)
            {
                return error;
            }

            var orderId = request.Query["order_id"].ToString();
            lock (gate)
            {
                return seller.Orders.TryGetValue(orderId, out var order)
                    ? Answer(order.DeepClone())
                    : Error("16", "ISV", "E016: Invalid Order ID");
            }
        });

        app.MapGet(Prefix + "/order/items/get", (HttpRequest request) =>
        {
            if (CheckSellerCall(request, out var seller) is { } error)
            {
                return error;
            }

            var orderId = request.Query["order_id"].ToString();
            lock (gate)
            {
                if (!seller.Orders.ContainsKey(orderId) && !seller.Items.ContainsKey(orderId))
                {
                    return Error("16", "ISV", "E016: Invalid Order ID");
                }

                return Answer(new JArray(Copies(seller.Items, orderId)));
            }
        });

        app.MapGet(Prefix + "/finance/transaction/details/get", (HttpRequest request) =>
        {
            if (CheckSellerCall(request, out var seller) is { } error)
            {
                return error;
            }

            var orderId = request.Query["order_id"].ToString();
            var start = ParseDate(request.Query["start_time"]);
            var end = ParseDate(request.Query["end_time"]);
            if (start == null || end == null)
            {
                return Error("MissingParameter", "ISV", "start_time and end_time are required.");
            }

            lock (gate)
            {
                var transactions = Copies(seller.Transactions, orderId)
                    .Where(t => ParseDate(StandInHttp.GetString(t, "transaction_date")) is not { } date
                        || (date >= start.Value && date <= end.Value))
                    .ToList();
                return Answer(new JArray(transactions));
            }
        });

        app.MapGet(Prefix + "/promotion/vouchers/get", (HttpRequest request) =>
        {
            if (CheckSellerCall(request, out var seller) is { } error)
            {
                return error;
            }

            var voucherType = request.Query["voucher_type"].ToString();
            var current = int.TryParse(request.Query["current"], out var c) && c > 0 ? c : 1;
            var pageSize = int.TryParse(request.Query["page_size"], out var s) && s > 0 ? s : 10;
            lock (gate)
            {
                var all = Copies(seller.Vouchers, voucherType);
                return Answer(JObject.FromObject(new Dictionary<string, object>
                {
                    ["current"] = current,
                    ["page_size"] = pageSize,
                    ["total"] = all.Count,
                    ["data_list"] = new JArray(all.Skip((current - 1) * pageSize).Take(pageSize)),
                }));
            }
        });

        app.MapGet(Prefix + "/auth/token/refresh", (HttpRequest request) =>
        {
            if (CheckAppCall(request) is { } error)
            {
                return error;
            }

            var refreshToken = request.Query["refresh_token"].ToString();
            lock (gate)
            {
                // Refresh tokens here never expire and only the current one matches, so an earlier
                // refresh token fails after a refresh. refresh_expires_in announces 30 days, but
                // nothing checks it, while Lazada rejects a refresh token past that age.
                var seller = sellers.Values.FirstOrDefault(x => !string.IsNullOrEmpty(refreshToken) && x.RefreshToken == refreshToken);
                if (seller == null)
                {
                    return Error("IllegalRefreshToken", "ISV", "The specified refresh token is invalid or expired");
                }

                seller.AccessToken = StandInHttp.NewToken();
                seller.RefreshToken = StandInHttp.NewToken();
                seller.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
                // The country is fixed at "th" in this stub for every seller, while Lazada reports
                // the seller's own country in its refresh answer.
                return StandInHttp.Json(new Dictionary<string, object>
                {
                    ["code"] = "0",
                    ["request_id"] = StandInHttp.NewRequestId(),
                    ["access_token"] = seller.AccessToken,
                    ["refresh_token"] = seller.RefreshToken,
                    ["expires_in"] = (long)AccessTokenLifetime.TotalSeconds,
                    ["refresh_expires_in"] = (long)RefreshTokenLifetime.TotalSeconds,
                    ["account"] = seller.Account,
                    ["country"] = "th",
                });
            }
        });
    }

    private IResult CheckSellerCall(HttpRequest request, out Seller seller)
    {
        seller = null;
        if (CheckAppCall(request) is { } error)
        {
            return error;
        }

        var accessToken = request.Query["access_token"].ToString();
        lock (gate)
        {
            seller = sellers.Values.FirstOrDefault(x => !string.IsNullOrEmpty(accessToken) && x.AccessToken == accessToken
                && x.AccessTokenExpiresAt > DateTimeOffset.UtcNow);
        }

        return seller == null
            ? Error("IllegalAccessToken", "ISV", "The specified access token is invalid or expired")
            : null;
    }

    /// <summary>app_key, timestamp, sign_method and, when AppSecret is set, the sign.</summary>
    private IResult CheckAppCall(HttpRequest request)
    {
        var appKey = request.Query["app_key"].ToString();
        if (string.IsNullOrEmpty(appKey) || (!string.IsNullOrEmpty(AppKey) && appKey != AppKey))
        {
            return Error("InvalidAppKey", "ISV", "The specified app key is invalid");
        }

        if (string.IsNullOrEmpty(request.Query["timestamp"]))
        {
            return Error("MissingParameter", "ISV", "timestamp is required");
        }

        if (!string.IsNullOrEmpty(AppSecret))
        {
            var apiName = request.Path.Value![Prefix.Length..];
            var signed = new StringBuilder(apiName);
            foreach (var pair in request.Query.Where(q => q.Key != "sign").OrderBy(q => q.Key, StringComparer.Ordinal))
            {
                var value = pair.Value.ToString();
                if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(value))
                {
                    signed.Append(pair.Key).Append(value);
                }
            }

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AppSecret));
            var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed.ToString())));
            if (!string.Equals(expected, request.Query["sign"].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return Error("IncompleteSignature", "ISV", "The request signature does not conform to platform standards");
            }
        }

        return null;
    }

    private static DateTime? ParseDate(string text)
        => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.Date : null;

    private static List<JObject> Copies(Dictionary<string, List<JObject>> map, string key)
        => map.TryGetValue(key ?? "", out var list) ? list.Select(j => (JObject)j.DeepClone()).ToList() : new List<JObject>();

    private static void AddTo(Dictionary<string, List<JObject>> map, string key, JObject json)
    {
        if (!map.TryGetValue(key, out var list))
        {
            map[key] = list = new List<JObject>();
        }

        list.Add(json);
    }

    private Seller GetOrAddSeller(string sellerId)
    {
        ArgumentException.ThrowIfNullOrEmpty(sellerId);
        if (!sellers.TryGetValue(sellerId, out var seller))
        {
            sellers[sellerId] = seller = new Seller { SellerId = sellerId };
        }

        return seller;
    }

    private static IResult Answer(JToken data)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["code"] = "0",
            ["request_id"] = StandInHttp.NewRequestId(),
            ["data"] = data,
        });

    /// <summary>Lazada answers errors with HTTP 200 and a non-"0" code.</summary>
    private static IResult Error(string code, string type, string message)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["code"] = code,
            ["type"] = type,
            ["message"] = message,
            ["request_id"] = StandInHttp.NewRequestId(),
        });

    private sealed class Seller
    {
        public string SellerId { get; set; }
        public string Account { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public Dictionary<string, JObject> Orders { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<JObject>> Items { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<JObject>> Transactions { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<JObject>> Vouchers { get; } = new(StringComparer.Ordinal);
    }
}
