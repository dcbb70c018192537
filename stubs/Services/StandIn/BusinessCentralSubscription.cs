// Stand-in web server for the outside servers: a webhook subscription the Business Central stand-in holds.
namespace valdaRia.Stubs.Services.StandIn;

public class BusinessCentralSubscription
{
    public string SubscriptionId { get; set; }
    public string ETag { get; set; }
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string NotificationUrl { get; set; }
    public string Resource { get; set; }
    public string ClientState { get; set; }
    public DateTime ExpirationDateTime { get; set; }
    public DateTime? DeletedAt { get; set; }
}
