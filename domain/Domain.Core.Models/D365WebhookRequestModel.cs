using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

// Body of POST api/v2.0/subscriptions (Business Central webhook subscription).
public class D365WebhookRequestModel
{
    [JsonProperty("notificationUrl")]
    public string NotificationUrl { get; set; }

    [JsonProperty("resource")]
    public string Resource { get; set; }

    [JsonProperty("clientState")]
    public string ClientState { get; set; }
}
