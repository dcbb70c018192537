/*
 * Subscription data access: fetch by client reference id, update a subscription, and map a plan
 * code plus type to an item code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISubscriptionV2Repository : IRepository<Subscription>
{
    Task<bool> UpdateSubscription(Subscription subscription);
    Task<Subscription> GetSubscription(string refClientId);
    Task<string> GetItemCodeByPlanCode(string planCode, int type);
}
