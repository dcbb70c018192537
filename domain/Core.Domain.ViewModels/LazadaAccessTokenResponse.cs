/*
 * Binds Lazada's token-refresh JSON reply through Newtonsoft JsonProperty names, so snake_case
 * fields such as access_token and refresh_expires_in fill these PascalCase properties.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// Reply of Lazada /auth/token/refresh. Code "0" (or empty) is success.
public class LazadaAccessTokenResponse
{
    /// <summary>
    /// Kept as text, so callers compare the code with strings rather than numbers.
    /// </summary>
    [JsonProperty("code")]
    public string Code { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("request_id")]
    public string RequestId { get; set; }
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
    // Seconds until the access / refresh token expires.
    [JsonProperty("expires_in")]
    public long ExpiresIn { get; set; }
    [JsonProperty("refresh_expires_in")]
    public long RefreshExpiresIn { get; set; }
    [JsonProperty("account")]
    public string Account { get; set; }
    [JsonProperty("country")]
    public string Country { get; set; }
}
