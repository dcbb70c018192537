/*
 * Signs and sends Shopee Open Platform v2 requests, checks signatures on pushed webhook events,
 * and keeps shop access tokens renewed. Every signed URL carries partner_id, a Unix-seconds
 * timestamp and a lowercase hex HMAC-SHA256 sign keyed with PartnerKey, and shop calls also sign
 * the access token and shop id. When the order-detail call gets an invalid-token answer,
 * EnsureSuccessStatusCodeAsync refreshes the token and saves the new pair into the shared
 * IntegrationDetailSettingDto through ISolrabexCoreService. It then runs a callback that repeats
 * the request with the new token. The order, invoice and token methods report exceptions to
 * Exceptionless and return null.
 */
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Interfaces;
using System.Text;
using Microsoft.AspNetCore.Http;
using ZonedDateTime;
using valdaRia.Core.Domain.ViewModels;
using System.Web;
using valdaRia.Delivery.Domain.Interfaces.SolrabexCore;
using Exceptionless;
using Newtonsoft.Json;
namespace valdaRia.Core.Application.Services;

public class ShopeeService : IShopeeService
{
    public ShopeeService(IOptions<ShopeeSettings> shopeeSettings, IHttpClientFactory httpClientFactory, IOptions<AppSettings> appSettings, ISolrabexCoreService solrabexCoreService)
    {
        _shopeeSettings = shopeeSettings.Value;
        _httpClientFactory = httpClientFactory;
        _appSettings = appSettings.Value;
        _solrabexCoreService = solrabexCoreService;
    }

    private readonly ShopeeSettings _shopeeSettings;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppSettings _appSettings;
    private readonly ISolrabexCoreService _solrabexCoreService;

    /// <summary>
    /// Rebuilds the push signature as lowercase hex HMAC-SHA256 of WebhookUrl, a pipe and the body,
    /// keyed with PushPartnerKey, and compares it with the Authorization header. payload must be
    /// the body text exactly as received, because any re-serialisation changes the hash. A missing
    /// or empty header is logged and throws instead of returning false.
    /// </summary>
    public bool VerifySignature(HttpRequest request, string payload)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (!request.Headers.TryGetValue("Authorization", out var jwt) || string.IsNullOrEmpty(jwt))
        {
            ExceptionlessClient.Default.CreateLog("Authorization Header is missing.", Exceptionless.Logging.LogLevel.Warn)
                .AddObject(payload, "Webhook event")
                .AddTags("Shopee", "Webhook")
                .Submit();

            throw new InvalidOperationException("Authorization Header is missing.");
        }

        var token = jwt.ToString();
        // With WebhookUrl U and body B the signed text is U|B, so WebhookUrl must equal, byte for
        // byte, the URL the sender signed.
        var baseStringUrl = _shopeeSettings.WebhookUrl + "|" + payload;
        var hmac256 = new HMACSHA256(Encoding.UTF8.GetBytes(_shopeeSettings.PushPartnerKey));
        try
        {
            // BitConverter yields dash-separated uppercase pairs; stripping the dashes and
            // lowercasing gives the 64-character hex form compared below.
            var hmac = BitConverter.ToString(hmac256.ComputeHash(Encoding.UTF8.GetBytes(baseStringUrl))).Replace("-", "").ToLowerInvariant();

            ExceptionlessClient.Default.CreateLog("Authorization Webhook Result.", Exceptionless.Logging.LogLevel.Info)
                .AddObject(request.Headers)
                .AddObject(hmac)
                .AddTags("Shopee", "Webhook")
                .Submit();

            // Letter case is ignored, so an uppercase hex header also matches; any other
            // difference returns false.
            return hmac.Equals(token, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            hmac256?.Dispose();
        }

    }

    /// <summary>
    /// Public entry point; it starts the token-renewal count at zero.
    /// </summary>
    public Task<ShopeeGetOrderDetail> GetOrderDetailAsync(List<string> orderIds, string accessToken, long shopId, IntegrationSettingViewModel setting)
        => GetOrderDetailAsync(orderIds, accessToken, shopId, setting, 0);

    // tryCount is carried into the retry, so renewals stop at maxTryCount even when a renewed token is refused again.
    private async Task<ShopeeGetOrderDetail> GetOrderDetailAsync(List<string> orderIds, string accessToken, long shopId, IntegrationSettingViewModel setting, int tryCount)
    {
        try
        {
            var endpoint = "/api/v2/order/get_order_detail";
            var client = _httpClientFactory.CreateClient("ShopeeClient");
            // Each CreateClient call returns a new HttpClient, so this default header is added
            // once, to a client used only for this request.
            client.DefaultRequestHeaders.Add("X-API-KEY-INTEGRATION-CONTROLLER", _appSettings.SolrabexCoreIntegrationApiKey);
            var queryList = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("order_sn_list", string.Join(",", orderIds)),
                new KeyValuePair<string, string>("response_optional_fields", "buyer_user_id,buyer_username,recipient_address,note,item_list,total_amount,payment_method")
            };
            // The order ids are comma-joined into one order_sn_list value. The extra pairs are
            // added to the query after sign and are not part of the signed text. The collection's
            // ToString URL-encodes the values, so the commas are sent as %2c.
            var url = GenUrlWithShopIdAndToken(endpoint, accessToken, shopId, queryList);

            var response = await client.GetAsync(url);

            ShopeeGetOrderDetail resultData = null;
            // The detail setting is chosen by matching its PlatFormSetting.ShopId to shopId, and
            // it is the setting the renewal refreshes. isFailed reflects only this first
            // response's status. On an invalid-token answer, the callback re-runs this method with
            // the renewed token and tryCount plus one, and stores that call's result in
            // resultData.
            var isFailed = !await EnsureSuccessStatusCodeAsync(response, setting.IntegrationDetailSettings.FirstOrDefault(f => f.PlatFormSetting.ShopId == shopId), async (renewedToken) =>
            {
                resultData = await GetOrderDetailAsync(orderIds, renewedToken, shopId, setting, tryCount + 1);
            }, tryCount);
            // A result from the retry is returned even though the first response failed.
            if (resultData is not null)
            {
                return resultData;
            }
            if (isFailed)
            {
                return null;
            }
            // GetAsync buffers the body by default, so it can be read here again after
            // EnsureSuccessStatusCodeAsync has read it.
            var responseJson = await response.Content.ReadAsStringAsync();
            resultData = JsonConvert.DeserializeObject<ShopeeGetOrderDetail>(responseJson);
            // A success status whose JSON has no Response object is logged as a warning and yields
            // null.
            if (resultData?.Response == null)
            {
                // orderIds[0] needs at least one id; with an empty list the indexer throws, and
                // the catch below returns null.
                ExceptionlessClient.Default.CreateLog($"Get order detail response {orderIds[0]}, {shopId}", Exceptionless.Logging.LogLevel.Warn)
                    .AddObject(responseJson, responseJson.GetType().Name)
                    .AddObject(setting, setting.GetType().Name)
                    .AddObject(orderIds, orderIds.GetType().Name)
                    .AddTags("Shopee", orderIds[0])
                    .Submit();
                return null;
            }
            ExceptionlessClient.Default.CreateLog($"Get order detail response {orderIds[0]}, {shopId}", Exceptionless.Logging.LogLevel.Info)
                .AddObject(responseJson, responseJson.GetType().Name)
                .AddObject(setting, setting.GetType().Name)
                .AddObject(orderIds, orderIds.GetType().Name)
                .AddTags("Shopee", orderIds[0])
                .Submit();
            return resultData;
        }
        catch (Exception ex)
        {
            // Exceptions from the request, the parsing, the logging or the renewal callback all
            // end here and become null.
            ex.ToExceptionless()
                .AddObject(orderIds, nameof(orderIds))
                .AddObject(setting, nameof(setting))
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Asks the core service for integration settings whose platform setting ShopId equals the
    /// given shop id, passing two fixed codes with it. Returns the first match, or null when the
    /// list is null or empty.
    /// </summary>
    public async Task<IntegrationSettingViewModel?> GetShopeeIntegrationSettingAsync(long shopId)
    {
        var servicePartnerId = "400041";

        var list = await _solrabexCoreService.GetIntegrationSettingsByPlatformSetting(servicePartnerId, "ShopId", shopId.ToString(), "18002");
        if (list == null || !list.Any())
        {
            return null;
        }
        return list.FirstOrDefault();
    }

    /// <summary>
    /// Builds a partner-level URL for calls that have no shop context, such as the token refresh.
    /// The sign covers PartnerId, path and timestamp only: with PartnerId P, path /x and timestamp
    /// T, the signed text is P/xT. Extra pairs are added after sign, so a pair named partner_id,
    /// timestamp or sign overwrites the computed value.
    /// </summary>
    public string GenUrl(string path, List<KeyValuePair<string, string>> queryParams = null)
    {
        // The same timestamp goes into both the sign and the query, so the two always agree;
        // ToUnixTimeSeconds counts from UTC whatever the local offset is.
        var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
        var queryString = HttpUtility.ParseQueryString(string.Empty);
        var signKey = GetSignKey(path, timestamp);
        queryString["partner_id"] = _shopeeSettings.PartnerId.ToString();
        queryString["timestamp"] = timestamp.ToString();
        queryString["sign"] = signKey;
        if (queryParams?.Count > 0)
        {
            foreach (var item in queryParams)
            {
                queryString[item.Key.ToString()] = item.Value;
            }
        }

        return path + "?" + queryString.ToString();
    }

    /// <summary>
    /// Shop-level variant: the signed text is PartnerId, path, timestamp, access token and shop id
    /// joined with no separators, and all of these go into the query alongside sign.
    /// </summary>
    public string GenUrlWithShopIdAndToken(string path, string accessToken, long shopId, List<KeyValuePair<string, string>> queryParams = null)
    {
        var timestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
        var queryString = HttpUtility.ParseQueryString(string.Empty);
        var signKey = GetSignShopKey(path, timestamp, accessToken, shopId);
        queryString["access_token"] = accessToken;
        queryString["partner_id"] = _shopeeSettings.PartnerId;
        queryString["timestamp"] = timestamp.ToString();
        queryString["shop_id"] = shopId.ToString();
        queryString["sign"] = signKey;

        if (queryParams?.Count > 0)
        {
            foreach (var item in queryParams)
            {
                queryString[item.Key.ToString()] = item.Value;
            }
        }

        return path + "?" + queryString.ToString();
    }

    string GetSignKey(string path, long timeStamp)
    {
        return ComputeHMACSHA256(_shopeeSettings.PartnerId + path + timeStamp, _shopeeSettings.PartnerKey);
    }

    string GetSignShopKey(string path, long timeStamp, string accessToken, long shopId)
    {
        return ComputeHMACSHA256($"{_shopeeSettings.PartnerId}{path}{timeStamp}{accessToken}{shopId}", _shopeeSettings.PartnerKey);
    }

    /// <summary>
    /// Encodes key and message as UTF-8 and returns the hash as 64 lowercase hex characters, the
    /// form both sign builders put in the query.
    /// </summary>
    private static string ComputeHMACSHA256(string message, string secretKey)
    {
        var keyBytes = Encoding.UTF8.GetBytes(secretKey);
        var messageBytes = Encoding.UTF8.GetBytes(message);

        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(messageBytes);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// POSTs one ShopeeQuery, holding an OrderSnQuery per order id, to a shop-signed URL. Unlike
    /// GetOrderDetailAsync, it checks no status and never renews the token, so an error body is
    /// deserialized and returned just like a success.
    /// </summary>
    public async Task<ShopeeGetBuyerInvoiceInfo?> GetBuyerInvoiceInfo(List<string> orderIds, string accessToken, long shopId, IntegrationSettingViewModel setting)
    {
        try
        {
            var endpoint = "/api/v2/order/get_buyer_invoice_info";
            var client = _httpClientFactory.CreateClient("ShopeeClient");
            client.DefaultRequestHeaders.Add("X-API-KEY-INTEGRATION-CONTROLLER", _appSettings.SolrabexCoreIntegrationApiKey);

            var url = GenUrlWithShopIdAndToken(endpoint, accessToken, shopId);

            var response = await client.PostAsync(url,
                new StringContent(JsonConvert.SerializeObject(new ShopeeQuery()
                {
                    Queries = orderIds.Select(s => new OrderSnQuery
                    {
                        OrderSn = s
                    }).ToList()
                }), Encoding.UTF8, "application/json"));

            var responseJson = await response.Content.ReadAsStringAsync();
            var resultData = JsonConvert.DeserializeObject<ShopeeGetBuyerInvoiceInfo>(responseJson);
            // DeserializeObject returns null only for a body such as an empty string or the
            // literal null; that case is logged, and null is returned.
            if (resultData == null)
            {
                ExceptionlessClient.Default.CreateLog($"Get buyer invoice info response {orderIds[0]}, {shopId}", Exceptionless.Logging.LogLevel.Warn)
                    .AddObject(responseJson)
                    .AddObject(setting)
                    .AddObject(orderIds)
                    .AddTags("Shopee", orderIds[0])
                    .Submit();
            }

            return resultData;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(orderIds, nameof(orderIds))
                .AddObject(setting, nameof(setting))
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Reads the body, logs non-success responses at Error, and looks for an invalid-token answer
    /// in the parsed error and message fields. If a callback is given and tryCount is at most
    /// maxTryCount, it increments tryCount, refreshes the token through the detail setting and
    /// passes the new token to the callback. With the default maxTryCount of 3, calls at tryCount 0
    /// to 3 may renew and retry, and the retry at 4 does not.
    /// </summary>
    async Task<bool> EnsureSuccessStatusCodeAsync(HttpResponseMessage response,
        IntegrationDetailSettingDto? detailSetting = null,
        Func<string, Task>? callback = null,
        int tryCount = 0, int maxTryCount = 3
        )
    {
        var orgMsg = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            ExceptionlessClient.Default.CreateLog(orgMsg, Exceptionless.Logging.LogLevel.Error)
             .AddObject(response, "Response")
             .AddObject(response.StatusCode, "Response status code")
             .AddTags("Shopee")
             .Submit();
        }

        // The body must be JSON; a non-JSON body makes this throw, and the exception reaches the
        // caller's catch.
        var serviceResponse = JsonConvert.DeserializeObject<ShopeeServiceResponse<object>>(orgMsg);
        // Matches the error code exactly as spelled here, or a message that contains invalid
        // access_token in any letter case.
        if (serviceResponse.Error == "invalid_acceess_token"
            || serviceResponse.Message.ToLower().Contains("invalid access_token"))
        {
            if (callback != null && tryCount <= maxTryCount)
            {
                tryCount++;
                var accessToken = await ValidateAccessTokenByIntegrationDetailSettingAsync(detailSetting, tryCount, maxTryCount);
                await callback(accessToken);
            }
        }

        // Returns the original response's status even when the callback ran, so callers check the
        // callback's result before this value.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Refreshes with the stored refresh token, falls back to the current ShopAccessToken when the
    /// refresh yields null, and writes the chosen token back into the setting. If no setting
    /// matched the shop, or it has no ShopId, the warning below does not stop the method. The
    /// dereference in the refresh call then throws, and the exception ends in GetOrderDetailAsync's
    /// catch.
    /// </summary>
    async Task<string?> ValidateAccessTokenByIntegrationDetailSettingAsync(IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3)
    {
        var platformSetting = detailSetting?.PlatFormSetting;
        if (platformSetting?.ShopId is null || string.IsNullOrEmpty(platformSetting?.ShopRefreshToken))
        {
            ExceptionlessClient.Default.CreateLog("Validate access token : ShopId or ShopRefreshToken is null.", Exceptionless.Logging.LogLevel.Warn)
                .AddObject(detailSetting)
                .AddTags("Shopee")
                .Submit();
        }
        var result = await RefreshAccessTokenAsync(platformSetting!.ShopId!.Value, platformSetting!.ShopRefreshToken!, detailSetting, tryCount, maxTryCount);
        var accessToken = result?.AccessToken ?? platformSetting.ShopAccessToken;
        detailSetting.PlatFormSetting.ShopAccessToken = accessToken;

        return accessToken;
    }

    /// <summary>
    /// POSTs the shop id, refresh token and numeric partner id to a partner-signed URL. On success
    /// it stores the returned tokens, re-serialises PlatFormSetting into JsonPlatformSetting, and
    /// saves the setting through the core service as its CreatedBy user. PartnerId must parse as a
    /// long; otherwise the exception is caught and null is returned.
    /// </summary>
    public async Task<ShopeeAccessTokenResponse?> RefreshAccessTokenAsync(long shopId, string refreshToken, IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("ShopeeClient");
            var endpoint = "/api/v2/auth/access_token/get";
            var url = GenUrl(endpoint);
            var request = new ShopeeRefreshTokenRequest
            {
                ShopId = shopId,
                RefreshToken = refreshToken,
                PartnerId = long.Parse(_shopeeSettings.PartnerId)
            };

            var response = await client.PostAsync(url,
                new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
            // No callback is passed, so an invalid-token answer here does not start another
            // refresh; any non-success status returns null.
            if (!await EnsureSuccessStatusCodeAsync(response, detailSetting, null, tryCount, maxTryCount))
            {
                return null;
            }
            var responseJson = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<ShopeeAccessTokenResponse>(responseJson);

            // Both tokens are replaced before serialisation so that the saved JSON carries the new
            // pair, and the next refresh uses the refresh token returned here.
            detailSetting.PlatFormSetting.ShopAccessToken = result.AccessToken;
            detailSetting.PlatFormSetting.ShopRefreshToken = result.RefreshToken;
            // Null properties are left out of the saved JSON.
            detailSetting.JsonPlatformSetting = JsonConvert.SerializeObject(detailSetting.PlatFormSetting, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            }); //avoid error json


            await _solrabexCoreService.EditIntegrationDetailSetting(detailSetting.CreatedBy, detailSetting);

            return result;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(shopId, nameof(shopId))
                .AddObject(detailSetting, nameof(detailSetting))
                .Submit();
            return null;
        }
    }
}
