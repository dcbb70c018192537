using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// One Business Central webhook notification, forwarded to the generator as D365ConsumerEvent.
// ClientState is the encrypted company profile code given at subscription
// (EncryptionHelper.Encrypt(CompanyProfileCode)).
public class D365EventConsumeModel
{
    [JsonProperty("subscriptionId")]
    public string SubscriptionId { get; set; }

    [JsonProperty("clientState")]
    public string ClientState { get; set; }

    [JsonProperty("expirationDateTime")]
    public DateTime? ExpirationDateTime { get; set; }

    [JsonProperty("resource")]
    public string Resource { get; set; }

    [JsonProperty("changeType")]
    public string ChangeType { get; set; }

    [JsonProperty("lastModifiedDateTime")]
    public DateTime? LastModifiedDateTime { get; set; }
}
