/*
 * Wraps the plan of a current subscription.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class CurrentSubscriptionItem
{
    public CurrentSubscriptionPlan Plan { get; set; }
}
