/*
 * Read with Newtonsoft.Json. The ETag comes from the @odata.etag key, which needs an explicit
 * JsonProperty name because it is not a valid C# identifier.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

// Business Central's reply to a webhook subscription request.
public class D365WebhookResponseModel
{
    [JsonProperty("@odata.etag")]
    public string ODataETag { get; set; }

    [JsonProperty("subscriptionId")]
    public string SubscriptionId { get; set; }

    [JsonProperty("notificationUrl")]
    public string NotificationUrl { get; set; }

    [JsonProperty("resource")]
    public string Resource { get; set; }

    [JsonProperty("clientState")]
    public string ClientState { get; set; }

    /// <summary>
    /// Nullable, so a reply without expirationDateTime reads as null rather than DateTime.MinValue.
    /// </summary>
    [JsonProperty("expirationDateTime")]
    public DateTime? ExpirationDateTime { get; set; }
}
