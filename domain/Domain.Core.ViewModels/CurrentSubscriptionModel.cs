namespace valdaRia.Domain.Core.ViewModels;

// The Client Portal's current subscription of a client. Status is the portal's status code
// (11001 and 11003 are active).
public class CurrentSubscriptionModel
{
    public int Status { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public CurrentSubscriptionItem SubscriptionItem { get; set; }
    public CurrentSubscriptionTransaction Transaction { get; set; }
    public List<CurrentSubscriptionAddon> AddonInSubscription { get; set; } = new();
}
