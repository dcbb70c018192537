/*
 * Binds the Shopee token reply from its snake_case JSON names; Error and Message carry Shopee's
 * error text, beside the new token pair.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// Reply of /api/v2/auth/access_token/get.
public class ShopeeAccessTokenResponse
{
    [JsonProperty("request_id")]
    public string RequestId { get; set; }
    [JsonProperty("error")]
    public string Error { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
    // Seconds until the access token expires.
    [JsonProperty("expire_in")]
    public long ExpireIn { get; set; }
    /// <summary>
    /// PartnerId and ShopId are nullable, so a reply that leaves them out gives null rather than
    /// zero.
    /// </summary>
    [JsonProperty("partner_id")]
    public long? PartnerId { get; set; }
    [JsonProperty("shop_id")]
    public long? ShopId { get; set; }
}
