namespace valdaRia.Domain.Core.ViewModels;

// An add-on of a subscription, e.g. PlanCode "CD001" (custom sender domain).
public class CurrentSubscriptionAddon
{
    public string PlanCode { get; set; }
}
