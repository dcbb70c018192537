namespace valdaRia.Core.Domain.Models;

// Bound from the "ShopeeSettings" section: the Shopee Open Platform partner (app) credentials.
// BaseUrl is the base address of the "ShopeeClient" HttpClient.
public class ShopeeSettings
{
    public string BaseUrl { get; set; }
    public string PartnerId { get; set; }
    public string PartnerKey { get; set; }
    // Key and URL of the push (webhook) signature: HMAC-SHA256(PushPartnerKey, WebhookUrl + "|" + body).
    public string PushPartnerKey { get; set; }
    public string WebhookUrl { get; set; }
}
