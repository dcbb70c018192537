// Stand-in web server for the outside servers: the Shopee Open API v2 paths the application calls
// (order detail, buyer invoice info, access token refresh). Shops, tokens, orders and invoice info are
// the ones a test or the JSON file gave (shapes: ShopeeOrder, ShopeeBuyerInvoiceInfo). The paths start
// at the root ("/api/v2/..."), so the ShopeeClient base address is the server root.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class ShopeeStandIn
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(4);

    private readonly object gate = new();
    private readonly Dictionary<long, Shop> shops = new();

    /// <summary>When set, the partner_id query value must equal it.</summary>
    public string PartnerId { get; set; }

    /// <summary>When set, the "sign" query value is checked (HMAC-SHA256 with this key).</summary>
    public string PartnerKey { get; set; }

    /// <summary>Adds a shop (or replaces its tokens); its access token is valid for four hours.</summary>
    public void AddShop(long shopId, string accessToken, string refreshToken)
    {
        lock (gate)
        {
            var shop = GetOrAddShop(shopId);
            shop.AccessToken = accessToken;
            shop.RefreshToken = refreshToken;
            shop.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
        }
    }

    /// <summary>The shop's current tokens (they change when the application refreshes them), or null.</summary>
    public (string AccessToken, string RefreshToken)? GetTokens(long shopId)
    {
        lock (gate)
        {
            return shops.TryGetValue(shopId, out var shop) ? (shop.AccessToken, shop.RefreshToken) : null;
        }
    }

    /// <summary>Makes the shop's access token invalid, so the next call answers "invalid access_token".</summary>
    public void ExpireAccessToken(long shopId)
    {
        lock (gate)
        {
            if (shops.TryGetValue(shopId, out var shop))
            {
                shop.AccessTokenExpiresAt = DateTimeOffset.MinValue;
            }
        }
    }

    /// <summary>Adds or replaces an order (shape of ShopeeOrder, keyed by its order_sn).</summary>
    public void AddOrder(long shopId, object order)
    {
        var json = StandInHttp.ToJObject(order);
        var orderSn = StandInHttp.GetString(json, "order_sn") ?? throw new ArgumentException("The order has no order_sn.", nameof(order));
        lock (gate) { GetOrAddShop(shopId).Orders[orderSn] = json; }
    }

    /// <summary>Adds or replaces the buyer invoice info of an order (shape of ShopeeBuyerInvoiceInfo, keyed by order_sn).</summary>
    public void SetBuyerInvoiceInfo(long shopId, object invoiceInfo)
    {
        var json = StandInHttp.ToJObject(invoiceInfo);
        var orderSn = StandInHttp.GetString(json, "order_sn") ?? throw new ArgumentException("The invoice info has no order_sn.", nameof(invoiceInfo));
        lock (gate) { GetOrAddShop(shopId).InvoiceInfo[orderSn] = json; }
    }

    public void Reset()
    {
        lock (gate) { shops.Clear(); }
        PartnerId = null;
        PartnerKey = null;
    }

    /// <summary>
    /// {"partnerId", "partnerKey", "shops": [{"shopId", "accessToken", "refreshToken",
    /// "orders": [ShopeeOrder, ...], "invoiceInfo": [ShopeeBuyerInvoiceInfo, ...]}]}
    /// </summary>
    internal void Load(JObject section)
    {
        if (section == null)
        {
            return;
        }

        PartnerId = StandInHttp.GetString(section, "partnerId") ?? PartnerId;
        PartnerKey = StandInHttp.GetString(section, "partnerKey") ?? PartnerKey;
        if (StandInHttp.Get(section, "shops") is not JArray shopList)
        {
            return;
        }

        foreach (var shop in shopList.OfType<JObject>())
        {
            var shopId = StandInHttp.Get(shop, "shopId").Value<long>();
            AddShop(shopId, StandInHttp.GetString(shop, "accessToken"), StandInHttp.GetString(shop, "refreshToken"));
            foreach (var order in (StandInHttp.Get(shop, "orders") as JArray ?? new JArray()).OfType<JObject>())
            {
                AddOrder(shopId, order);
            }

            foreach (var info in (StandInHttp.Get(shop, "invoiceInfo") as JArray ?? new JArray()).OfType<JObject>())
            {
                SetBuyerInvoiceInfo(shopId, info);
            }
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/v2/order/get_order_detail", (HttpRequest request) =>
        {
            if (CheckShopCall(request, out var shop) is { } error)
            {
                return error;
            }

            var orderSns = request.Query["order_sn_list"].ToString()
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (orderSns.Length == 0)
            {
                return Error("error_param", "order_sn_list is required.", StatusCodes.Status400BadRequest);
            }

            List<JObject> orders;
            lock (gate)
            {
                orders = orderSns.Where(shop.Orders.ContainsKey).Select(sn => (JObject)shop.Orders[sn].DeepClone()).ToList();
            }

            return Answer(new Dictionary<string, object> { ["order_list"] = orders });
        });

        app.MapPost("/api/v2/order/get_buyer_invoice_info", async (HttpRequest request) =>
        {
            if (CheckShopCall(request, out var shop) is { } error)
            {
                return error;
            }

            var body = await StandInHttp.ReadJsonAsync(request);
            if (StandInHttp.Get(body, "queries") is not JArray queries || queries.Count == 0)
            {
                return Error("error_param", "queries is required.", StatusCodes.Status400BadRequest);
            }

            var list = new List<JObject>();
            lock (gate)
            {
                foreach (var query in queries.OfType<JObject>())
                {
                    var orderSn = StandInHttp.GetString(query, "order_sn");
                    if (orderSn != null && shop.InvoiceInfo.TryGetValue(orderSn, out var info))
                    {
                        list.Add((JObject)info.DeepClone());
                    }
                    else if (orderSn != null && shop.Orders.ContainsKey(orderSn))
                    {
                        // The order exists but its buyer asked for no invoice.
                        list.Add(new JObject { ["order_sn"] = orderSn, ["is_requested"] = false, ["error"] = "" });
                    }
                    else
                    {
                        list.Add(new JObject { ["order_sn"] = orderSn, ["is_requested"] = false, ["error"] = "error_not_found" });
                    }
                }
            }

            return Answer(new Dictionary<string, object> { ["invoice_info_list"] = list });
        });

        app.MapPost("/api/v2/auth/access_token/get", async (HttpRequest request) =>
        {
            if (CheckPartnerCall(request, null, null) is { } error)
            {
                return error;
            }

            // Only shop_id and refresh_token are read from the body. partner_id is checked from
            // the query alone, and a body partner_id is ignored, whereas Shopee expects partner_id
            // in the body of this call.
            var body = await StandInHttp.ReadJsonAsync(request);
            var shopId = StandInHttp.Get(body, "shop_id")?.Value<long?>();
            var refreshToken = StandInHttp.GetString(body, "refresh_token");
            lock (gate)
            {
                // Refresh tokens here never expire; only the one last issued for the shop matches,
                // because each refresh replaces it. Shopee limits a refresh token to 30 days.
                if (shopId == null || !shops.TryGetValue(shopId.Value, out var shop)
                    || string.IsNullOrEmpty(refreshToken) || shop.RefreshToken != refreshToken)
                {
                    return Error("error_auth", "Invalid refresh_token.", StatusCodes.Status403Forbidden);
                }

                shop.AccessToken = StandInHttp.NewToken();
                shop.RefreshToken = StandInHttp.NewToken();
                shop.AccessTokenExpiresAt = DateTimeOffset.UtcNow + AccessTokenLifetime;
                return StandInHttp.Json(new Dictionary<string, object>
                {
                    ["request_id"] = StandInHttp.NewRequestId(),
                    ["error"] = "",
                    ["message"] = "",
                    ["access_token"] = shop.AccessToken,
                    ["refresh_token"] = shop.RefreshToken,
                    ["expire_in"] = (long)AccessTokenLifetime.TotalSeconds,
                    ["partner_id"] = long.TryParse(request.Query["partner_id"], out var partnerId) ? partnerId : null,
                    ["shop_id"] = shopId,
                });
            }
        });
    }

    private IResult CheckShopCall(HttpRequest request, out Shop shop)
    {
        shop = null;
        var accessToken = request.Query["access_token"].ToString();
        if (!long.TryParse(request.Query["shop_id"], out var shopId))
        {
            return Error("error_param", "shop_id is required.", StatusCodes.Status400BadRequest);
        }

        if (CheckPartnerCall(request, accessToken, shopId) is { } error)
        {
            return error;
        }

        lock (gate)
        {
            if (!shops.TryGetValue(shopId, out shop) || string.IsNullOrEmpty(accessToken)
                || shop.AccessToken != accessToken || shop.AccessTokenExpiresAt <= DateTimeOffset.UtcNow)
            {
                return Error("invalid_acceess_token", "Invalid access_token.", StatusCodes.Status403Forbidden);
            }
        }

        return null;
    }

    /// <summary>partner_id, timestamp (within five minutes) and, when PartnerKey is set, the sign.</summary>
    private IResult CheckPartnerCall(HttpRequest request, string accessToken, long? shopId)
    {
        var partnerId = request.Query["partner_id"].ToString();
        if (string.IsNullOrEmpty(partnerId) || (!string.IsNullOrEmpty(PartnerId) && partnerId != PartnerId))
        {
            return Error("error_param", "Invalid partner_id.", StatusCodes.Status403Forbidden);
        }

        var timestampText = request.Query["timestamp"].ToString();
        if (!long.TryParse(timestampText, out var timestamp)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
        {
            return Error("error_param", "Invalid timestamp.", StatusCodes.Status403Forbidden);
        }

        if (!string.IsNullOrEmpty(PartnerKey))
        {
            var message = partnerId + request.Path.Value + timestampText + (shopId == null ? "" : accessToken + shopId);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(PartnerKey));
            var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
            if (!string.Equals(expected, request.Query["sign"].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return Error("error_sign", "Wrong sign.", StatusCodes.Status403Forbidden);
            }
        }

        return null;
    }

    private Shop GetOrAddShop(long shopId)
    {
        if (!shops.TryGetValue(shopId, out var shop))
        {
            shops[shopId] = shop = new Shop();
        }

        return shop;
    }

    private static IResult Answer(object response)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["request_id"] = StandInHttp.NewRequestId(),
            ["error"] = "",
            ["message"] = "",
            ["response"] = response,
        });

    private static IResult Error(string error, string message, int statusCode)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["request_id"] = StandInHttp.NewRequestId(),
            ["error"] = error,
            ["message"] = message,
        }, statusCode);

    private sealed class Shop
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public Dictionary<string, JObject> Orders { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, JObject> InvoiceInfo { get; } = new(StringComparer.Ordinal);
    }
}
