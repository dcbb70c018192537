/*
 * Calls the Lazada REST API for orders, order items, finance transactions and seller vouchers,
 * refreshes access tokens and checks webhook signatures. Every outgoing call starts from
 * GetCommonParameters, which builds a parameter dictionary and a query string that mirrors it. The
 * call then adds its own parameters to both, turns the dictionary into a sign string with
 * AssembleSignRequestString, signs it with HMAC-SHA256 under the app secret, and sends a GET with
 * sign= appended. Failures are reported to Exceptionless and come back as null rather than as
 * exceptions. A token refresh writes the new tokens onto the caller's integration setting object
 * and saves that object through the core service.
 */
using Exceptionless;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Delivery.Domain.Interfaces.SolrabexCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Text;

namespace valdaRia.Core.Application.Services;

public class LazadaService : ILazadaService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISolrabexCoreService _solrabexCoreService;
    /// <summary>
    /// Copied from IOptions.Value in the constructor. It supplies the base URL, app key and app
    /// secret used by every request and signature.
    /// </summary>
    private readonly LazadaSettings _lazadaSettings;

    public LazadaService(IHttpClientFactory httpClientFactory,
        ISolrabexCoreService solrabexCoreService,
        IOptions<LazadaSettings> lazadaSettings)
    {
        _httpClientFactory = httpClientFactory;
        _solrabexCoreService = solrabexCoreService;
        _lazadaSettings = lazadaSettings.Value;
    }
    /// <summary>
    /// Looks up integration settings for the seller through the core service and returns the first
    /// match, or null when the lookup returns nothing. The returned object is the same whether or
    /// not its first detail setting has a platform setting; that check only decides which console
    /// line is written.
    /// </summary>
    public async Task<IntegrationSettingViewModel> GetLazadaIntegrationSettingAsync(string sellerId)
    {
        // The other string arguments are fixed values passed through unchanged. Calling ToString
        // on a null sellerId throws before any lookup is made.
        var allLazadaSetting = await _solrabexCoreService.GetIntegrationSettingsByPlatformSetting("400046", "LazadaSellerId", sellerId.ToString() , "18002");
        var lazadaSetting = allLazadaSetting?.FirstOrDefault();
        if (lazadaSetting != null && lazadaSetting.IntegrationDetailSettings?.FirstOrDefault()?.PlatFormSetting != null)
        {
            var platformSetting = lazadaSetting.IntegrationDetailSettings.FirstOrDefault()!.PlatFormSetting;
            var etaxSetting = platformSetting.EtaxInvoiceRequestSetting;
            Console.WriteLine($"[Lazada] sellerId: {sellerId} -> platformSetting: SellerId={platformSetting.SellerId}, ShopId={platformSetting.ShopId}, etaxSetting: CompanyProfileId={etaxSetting?.CompanyProfileId}, DocumentCode={etaxSetting?.DocumentCode}");
        }
        else
        {
            Console.WriteLine($"[Lazada] sellerId: {sellerId} -> No settings found");
        }
        return lazadaSetting;
    }
    /// <summary>
    /// Fetches one order by id with a signed GET; sellerId is only written to the console. Returns
    /// the order data, or null when the API reports an error with no data or when sending or
    /// parsing throws.
    /// </summary>
    public async Task<LazadaOrder> GetOrder(string orderId, string sellerId, string accessToken)
    {
        Console.WriteLine($"GetOrder sellerId: {sellerId}");

        var baseUrl = _lazadaSettings.BaseUrl;
        var apiName = "/order/get";

        // The dictionary feeds the signature and sysQuery is what is actually sent. Each extra
        // parameter must therefore be added to both, or the signed values will differ from the
        // sent ones.
        var (parameters, sysQuery) = GetCommonParameters(accessToken);

        parameters.Add("order_id", orderId);
        sysQuery += "&order_id=" + orderId;

        var signRequestString = AssembleSignRequestString(parameters, apiName);
        var signature = GenerateApiRequestSignature(signRequestString);

        Console.WriteLine($"Sign request string for: {apiName}");
        Console.WriteLine($"Signature param: {signature}");

        // The signature goes last and is not itself part of the signed string.
        var url = $"{baseUrl}{apiName}?{sysQuery}&sign={signature}";
        var client = _httpClientFactory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {

            var response = await client.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<LazadaApiResponse<LazadaOrder>>(responseContent);
            Console.WriteLine($"GetOrder response: {responseContent}");
            // Null is returned only when Code is not "0" and Data is also null, so a non-zero code
            // that still carries data returns that data. An empty body makes DeserializeObject
            // return null, so result.Code throws and the catch returns null.
            if (result.Code != "0" && result.Data is null)
            {
                ExceptionlessClient.Default.CreateLog($"[Lazada] GetOrder API returned error code {result.Code} with message: {result.Message}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(result, "lazadaGetOrderResponse")
                    .AddObject($"{baseUrl}{apiName}", "url")
                    .AddTags("LazadaService", "GetOrder")
                    .Submit();
                return null;
            }

            return result.Data;
        }
        catch (Exception ex)
        {
            // Covers network failures, timeouts and malformed JSON. Only the base URL and API path
            // are attached, not the query that holds the token and signature.
            ex.ToExceptionless().SetMessage($"[Lazada] Failed to call Lazada GetOrder API")
                .AddObject($"{baseUrl}{apiName}", "url")
                .AddTags("LazadaService", "GetOrder")
                .Submit();
            return null;
        }

    }

    /// <summary>
    /// Uses the same signed-GET pattern as GetOrder against the order items endpoint and returns
    /// the item list or null.
    /// </summary>
    public async Task<List<LazadaOrderItem>> GetOrderItems(string orderId, string sellerId, string accessToken)
    {

        var baseUrl = _lazadaSettings.BaseUrl;
        var apiName = "/order/items/get";

        var (parameters, sysQuery) = GetCommonParameters(accessToken);

        parameters.Add("order_id", orderId);
        sysQuery += "&order_id=" + orderId;

        var signRequestString = AssembleSignRequestString(parameters, apiName);
        var signature = GenerateApiRequestSignature(signRequestString);

        var url = $"{baseUrl}{apiName}?{sysQuery}&sign={signature}";
        var client = _httpClientFactory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            var response = await client.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<LazadaApiResponse<List<LazadaOrderItem>>>(responseContent);
            Console.WriteLine($"GetOrderItems response: {responseContent}");
            if (result.Code != "0" && result.Data is null)
            {
                ExceptionlessClient.Default.CreateLog($"[Lazada] GetOrderItems API returned error code {result.Code} with message: {result.Message}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(result, "lazadaGetOrderItemResponse")
                    .AddObject($"{baseUrl}{apiName}", "url")
                    .AddTags("LazadaService", "GetOrderItems")
                    .Submit();
                return null;
            }
            // Data can only be null here if Code is "0". In that case Count throws and the catch
            // returns null.
            Console.WriteLine($"GetOrderItems data count: {result.Data.Count}");
            return result.Data;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().SetMessage($"[Lazada] Failed to call Lazada GetOrderItem API")
                .AddObject($"{baseUrl}{apiName}", "url")
                .AddTags("LazadaService", "GetOrderItems")
                .Submit();
            return null;
        }

    }

    /// <summary>
    /// Queries finance transactions for one order over a fixed window that runs from 150 days
    /// before now up to now.
    /// </summary>
    public async Task<List<LazadaTransactionDetail>> GetTransacitonDetails(string orderId, string accessToken)
    {
        var baseUrl = _lazadaSettings.BaseUrl;
        var apiName = "/finance/transaction/details/get";

        var (parameters, sysQuery) = GetCommonParameters(accessToken);

        // Both dates come from the same helper's current offset time, formatted as yyyy-MM-dd with
        // the invariant culture so the text does not vary with server locale. The format drops the
        // time of day, so the window is whole calendar days.
        var startTime = ZonedDateTime.ZonedDateTimeHelper.OffsetNow.AddDays(-150).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var endTime = ZonedDateTime.ZonedDateTimeHelper.OffsetNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        parameters.Add("order_id", orderId);
        parameters.Add("start_time", startTime);
        parameters.Add("end_time", endTime);

        sysQuery += "&order_id=" + orderId;
        sysQuery += "&start_time=" + startTime;
        sysQuery += "&end_time=" + endTime;

        var signRequestString = AssembleSignRequestString(parameters, apiName);
        var signature = GenerateApiRequestSignature(signRequestString);

        var url = $"{baseUrl}{apiName}?{sysQuery}&sign={signature}";
        var client = _httpClientFactory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            var response = await client.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<LazadaApiResponse<List<LazadaTransactionDetail>>>(responseContent);
            Console.WriteLine($"GetTransactionDetails response: {responseContent}");
            if (result.Code != "0" && result.Data is null)
            {
                ExceptionlessClient.Default.CreateLog($"[Lazada] GetTransactionDetail API returned error code {result.Code} with message: {result.Message}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(result, "lazadaGetTransactionDetailResponse")
                    .AddObject($"{baseUrl}{apiName}", "url")
                    .AddTags("LazadaService", "GetTransacitonDetails")
                    .Submit();
                return null;
            }
            return result.Data;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().SetMessage($"[Lazada] Failed to call Lazada GetTransactionDetail API")
                .AddObject($"{baseUrl}{apiName}", "url")
                .AddTags("LazadaService", "GetTransacitonDetails")
                .Submit();
            return null;
        }

    }

    /// <summary>
    /// Fetches one page of seller vouchers of the given type; pageNumber is sent as the "current"
    /// parameter, with defaults of page 1 and 10 per page. Unlike the order calls, the raw response
    /// is written to the console only on the non-error path.
    /// </summary>
    public async Task<LazadaSellerVoucherListData> GetSellerVoucherList(string accessToken, string voucherType, int pageNumber = 1, int pageSize = 10)
    {
        var baseUrl = _lazadaSettings.BaseUrl;
        var apiName = "/promotion/vouchers/get";

        var (parameters, sysQuery) = GetCommonParameters(accessToken);

        parameters.Add("voucher_type", voucherType);
        // The same ToString text goes into both the dictionary and the query, so the signed and
        // sent values match exactly.
        parameters.Add("current", pageNumber.ToString());
        parameters.Add("page_size", pageSize.ToString());
        sysQuery += "&voucher_type=" + voucherType;
        sysQuery += $"&current={pageNumber}";
        sysQuery += $"&page_size={pageSize}";
        

        var signRequestString = AssembleSignRequestString(parameters, apiName);
        var signature = GenerateApiRequestSignature(signRequestString);

        var url = $"{baseUrl}{apiName}?{sysQuery}&sign={signature}";
        var client = _httpClientFactory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        try
        {
            var response = await client.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<LazadaApiResponse<LazadaSellerVoucherListData>>(responseContent);
            if (result.Code != "0" && result.Data is null)
            {
                ExceptionlessClient.Default.CreateLog($"[Lazada] GetSellerVoucherList API returned error code {result.Code} with message: {result.Message}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(result, "lazadaGetSellerVoucherListResponse")
                    .AddObject($"{baseUrl}{apiName}", "url")
                    .AddTags("LazadaService", "GetSellerVoucherList")
                    .Submit();
                return null;
            }
            Console.WriteLine($"GetSellerVoucherList response: {responseContent}");
            return result.Data;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless().SetMessage($"[Lazada] Failed to call Lazada GetSellerVoucherList API")
                .AddObject($"{baseUrl}{apiName}", "url")
                .AddTags("LazadaService", "GetSellerVoucherList")
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Builds the system parameters that every call needs, in two parallel forms. The timestamp is
    /// the current time in Unix milliseconds, and sign_method is fixed to sha256. access_token and
    /// code are added only when non-empty; the token-refresh call passes neither, so it is signed
    /// and sent without an access token.
    /// </summary>
    private (Dictionary<string, string>, string) GetCommonParameters(
    string accessToken = null,
    string code = null)
    {
        var timeStamp = ZonedDateTime.ZonedDateTimeHelper.OffsetNow.ToUnixTimeMilliseconds().ToString();
        var appKey = _lazadaSettings.AppKey;
        var parameters = new Dictionary<string, string>
    {
        { "app_key", appKey },
        { "timestamp", timeStamp },
        { "sign_method", "sha256" }
    };

        // Build the query string
        string sysQuery = $"app_key={appKey}&timestamp={timeStamp}&sign_method=sha256";

        if (!string.IsNullOrEmpty(accessToken))
        {
            parameters.Add("access_token", accessToken);
            sysQuery += "&access_token=" + accessToken;
        }

        if (!string.IsNullOrEmpty(code))
        {
            parameters.Add("code", code);
            sysQuery += "&code=" + code;
        }

        return (parameters, sysQuery);
    }

    /// <summary>
    /// Produces the string to sign: the API path, then each key and value joined with no separators
    /// and keys in ordinal order, then the body if one is given. Entries with an empty key or value
    /// are skipped. Example: /order/get with access_token=a, app_key=k, order_id=5,
    /// sign_method=sha256, timestamp=t gives
    /// /order/getaccess_tokenaapp_keykorder_id5sign_methodsha256timestampt.
    /// </summary>
    private static string AssembleSignRequestString(Dictionary<string, string> parameters, string apiName, string body = null)
    {
        // Ordinal order compares raw character codes, so access_token sorts before app_key because
        // 'c' is lower than 'p'. A culture-aware sort could order keys differently and change the
        // signature.
        var sortedParams = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
        StringBuilder paramValuesString = new StringBuilder();

        paramValuesString.Append(apiName);

        foreach (var kv in sortedParams)
        {
            if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
            {
                paramValuesString.Append(kv.Key).Append(kv.Value);
            }
        }

        if (!string.IsNullOrEmpty(body))
        {
            paramValuesString.Append(body);
        }

        return paramValuesString.ToString();
    }

    /// <summary>
    /// Returns the HMAC-SHA256 of the UTF-8 payload, keyed with the UTF-8 secret, as hex. Returns
    /// null if either input is empty or hashing throws. Request signing uses it with uppercase hex
    /// and webhook checks with lowercase hex.
    /// </summary>
    private static string ComputeHmacSha256Signature(string payload, string secretKey, bool lowercase = true)
    {
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(secretKey))
        {
            // When this is null, interpolating it into a request URL leaves the sign value empty.
            return null;
        }

        try
        {
            var keyBytes = Encoding.UTF8.GetBytes(secretKey);
            var payloadBytes = Encoding.UTF8.GetBytes(payload);

            using var hmacSha256 = new System.Security.Cryptography.HMACSHA256(keyBytes);
            var hashBytes = hmacSha256.ComputeHash(payloadBytes);

            return ConvertToHex(hashBytes, lowercase);
        }
        catch (Exception ex)
        {
            // Only the payload is attached to the log, not the secret key.
            ex.ToExceptionless().SetMessage("Failed to compute HMAC-SHA256 signature")
                .AddObject(payload, "payload")
                .AddTags("LazadaService", "ComputeHmacSha256Signature")
                .Submit();
            return null;
        }
    }
    /// <summary>
    /// Writes each byte as exactly two hex digits, so a 32-byte HMAC becomes 64 characters; byte
    /// 0x0A becomes "0a" or "0A" depending on lowercase. Returns null for null input.
    /// </summary>
    private static string ConvertToHex(byte[] bytes, bool lowercase = true)
    {
        if (bytes == null) return null;

        var format = lowercase ? "x2" : "X2";
        StringBuilder builder = new StringBuilder(bytes.Length * 2);

        foreach (byte b in bytes)
        {
            builder.Append(b.ToString(format));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Signs the assembled request string with the app secret and returns uppercase hex, the form
    /// appended as sign= on every API URL.
    /// </summary>
    private string GenerateApiRequestSignature(string concatenatedString)
    {
        var appSecret = _lazadaSettings.AppSecret;
        return ComputeHmacSha256Signature(concatenatedString, appSecret, lowercase: false);
    }

    
    /// <summary>
    /// Public static wrapper that returns lowercase hex; VerifyWebhookSignature passes it the app
    /// key immediately followed by the body.
    /// </summary>
    public static string ComputeWebhookSignature(string payload, string secretKey)
        => ComputeHmacSha256Signature(payload, secretKey, lowercase: true);

    /// <summary>
    /// Recomputes the signature as HMAC-SHA256 of the app key directly followed by the raw request
    /// body, keyed with the app secret, and compares it with the header value ignoring case. An
    /// empty body or header, a failed hash, or a caught exception yields false. The body must be
    /// the exact text received, because any reformatting changes the hash.
    /// </summary>
    public bool VerifyWebhookSignature(string requestBody, string signatureFromHeader)
    {
        if (string.IsNullOrEmpty(requestBody) || string.IsNullOrEmpty(signatureFromHeader))
        {
            return false;
        }

        try
        {
            var appKey = _lazadaSettings.AppKey;
            var appSecret = _lazadaSettings.AppSecret;
            var calculatedSignature = ComputeWebhookSignature(appKey + requestBody, appSecret);

            if (string.IsNullOrEmpty(calculatedSignature))
            {
                return false;
            }

            // Perform a case-insensitive comparison of the hex strings
            return string.Equals(calculatedSignature, signatureFromHeader, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(requestBody, "requestBody")
                .AddObject(signatureFromHeader, "signatureFromHeader")
                .AddTags("LazadaService", "VerifyWebhookSignature")
                .Submit();
            return false;
        }
    }

    /// <summary>
    /// Reads the body, logs it when the HTTP status is not a success, and parses it as a generic
    /// Lazada response. When the API code is anything other than "0" and a callback is given, it
    /// refreshes the token for detailSetting and passes the new token to the callback so the caller
    /// can repeat its request. The return value reflects only the HTTP status, not the API code.
    /// </summary>
    private async Task<bool> EnsureSuccessStatusCodeAsync(
        HttpResponseMessage response,
        IntegrationDetailSettingDto detailSetting = null,
        Func<string?, Task> callback = null,
        int tryCount = 0,
        int maxTryCount = 3)
    {
        var responseContent = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            ExceptionlessClient.Default.CreateLog(responseContent, Exceptionless.Logging.LogLevel.Error)
                .AddObject(response.StatusCode, "Response status code")
                .AddTags("Lazada")
                .Submit();
        }
        // A non-JSON body throws here, and an empty body gives null, which throws on the Code
        // check. Neither is caught in this method.
        var apiResponse = JsonConvert.DeserializeObject<LazadaApiResponse<object>>(responseContent);
        if (apiResponse.Code == "IllegalAccessToken" || apiResponse.Code != "0")
        {
            // The guard admits tryCount up to and including maxTryCount: with the defaults, a call
            // at tryCount 3 still refreshes once and passes 4 onward.
            if (callback != null && tryCount <= maxTryCount)
            {
                tryCount++;
                var accessToken = await ValidateAccessTokenByIntegrationDetailSettingAsync(detailSetting, tryCount, maxTryCount);
                await callback?.Invoke(accessToken);
            }
        }

        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Refreshes the token for the given setting and returns the token to use: the new one if the
    /// refresh succeeded, otherwise the setting's existing token. Either way the chosen token is
    /// written back onto detailSetting.PlatFormSetting, updating the caller's object.
    /// </summary>
    private async Task<string?> ValidateAccessTokenByIntegrationDetailSettingAsync(IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3)
    {
        var platformSetting = detailSetting?.PlatFormSetting;

        // A missing refresh token is only logged as a warning; the method still goes on to attempt
        // the refresh.
        if (string.IsNullOrEmpty(platformSetting?.RefreshToken))
        {
            ExceptionlessClient.Default.CreateLog($"Validate access token : RefreshToken is null.", Exceptionless.Logging.LogLevel.Warn)
                .AddObject(detailSetting?.PlatFormSetting?.SellerId, "sellerId")
                .AddTags("Lazada")
                .Submit();
        }

        var accessToken = (await RefreshAccessTokenAsync(platformSetting.RefreshToken, detailSetting, tryCount, maxTryCount))?.AccessToken ?? platformSetting.AccessToken;
        detailSetting.PlatFormSetting.AccessToken = accessToken;
        return accessToken;
    }
    /// <summary>
    /// Exchanges the refresh token for a new token pair via /auth/token/refresh, signed without an
    /// access token. On success it stores both new tokens on detailSetting, reserializes the
    /// platform setting into JsonPlatformSetting, and saves the setting under its CreatedBy user.
    /// An HTTP failure or a non-zero code returns null before the save, and any exception also
    /// returns null.
    /// </summary>
    public async Task<LazadaAccessTokenResponse> RefreshAccessTokenAsync(string refreshToken, IntegrationDetailSettingDto detailSetting, int tryCount = 0, int maxTryCount = 3)
    {
        try
        {
            var baseUrl = _lazadaSettings.BaseUrl;
            var apiName = "/auth/token/refresh";

            var (parameters, sysQuery) = GetCommonParameters();

            parameters.Add("refresh_token", refreshToken);
            sysQuery += "&refresh_token=" + refreshToken;

            var signRequestString = AssembleSignRequestString(parameters, apiName);
            var signature = GenerateApiRequestSignature(signRequestString);

            var url = $"{baseUrl}{apiName}?{sysQuery}&sign={signature}";
            var client = _httpClientFactory.CreateClient();
            var response = await client.GetAsync(url);
            // tryCount and maxTryCount are passed through but no callback is. This check therefore
            // only logs and reports the HTTP status, and starts no retry.
            if (!await EnsureSuccessStatusCodeAsync(response, detailSetting, tryCount: tryCount, maxTryCount: maxTryCount))
            {
                return null;
            }
            // GetAsync buffers the whole response by default, so reading the content a second time
            // here returns the same text already read in the status check.
            var responseContent = await response.Content.ReadAsStringAsync();

            var result = JsonConvert.DeserializeObject<LazadaAccessTokenResponse>(responseContent);
            // An empty or missing code counts as success here, whereas the order calls compare
            // Code with "0" directly.
            if (!string.IsNullOrEmpty(result.Code) && (result.Code != "0"))
            {
                ExceptionlessClient.Default.CreateLog($"[Lazada] RefreshAccessToken API returned error code {result.Code} with message: {result.Message}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(result, "result")
                    .AddObject($"{baseUrl}{apiName}", "url")
                    .AddTags("LazadaService", "RefreshAccessTokenAsync")
                    .Submit();
                return null;
            }

            detailSetting.PlatFormSetting.AccessToken = result.AccessToken;
            detailSetting.PlatFormSetting.RefreshToken = result.RefreshToken;
            // Null fields are left out, so properties missing from the platform setting are not
            // saved as explicit nulls in the JSON.
            detailSetting.JsonPlatformSetting = JsonConvert.SerializeObject(detailSetting.PlatFormSetting, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            await _solrabexCoreService.EditIntegrationDetailSetting(detailSetting.CreatedBy, detailSetting);

            return result;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(detailSetting?.PlatFormSetting?.SellerId, "sellerId")
                .AddTags("LazadaService", "RefreshAccessTokenAsync")
                .Submit();
            return null;
        }
    }

}
