namespace valdaRia.Core.Domain.ViewModels;

// Marketplace account data of an integration detail: Shopee shop (ShopId, Shop*Token) or
// Lazada seller (SellerId, AccessToken, RefreshToken), and where requested tax invoices go.
public class IntegrationPlatformSettingDto
{
    public long? ShopId { get; set; }
    public string ShopAccessToken { get; set; }
    public string ShopRefreshToken { get; set; }
    // Stored and searched under the platform setting key "LazadaSellerId" (LazadaService looks it up by that key).
    [Newtonsoft.Json.JsonProperty("LazadaSellerId")]
    public string SellerId { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public EtaxInvoiceRequestSettingDto EtaxInvoiceRequestSetting { get; set; }
}
