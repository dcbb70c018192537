/*
 * Code and display name of a subscription plan.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class CurrentSubscriptionPlan
{
    public string PlanCode { get; set; }
    public string PlanName { get; set; }
}
