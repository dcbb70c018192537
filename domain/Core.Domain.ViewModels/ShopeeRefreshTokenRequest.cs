/*
 * ShopId and PartnerId are not nullable, so if they are left unset they are sent as 0.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// Body of /api/v2/auth/access_token/get.
public class ShopeeRefreshTokenRequest
{
    [JsonProperty("shop_id")]
    public long ShopId { get; set; }
    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
    [JsonProperty("partner_id")]
    public long PartnerId { get; set; }
}
