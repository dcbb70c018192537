/*
 * Service form of the subscription calls, exchanging SubscriptionDto instead of the Subscription
 * entity.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISubscriptionV2Service
{
    Task<bool> UpdateSubscription(SubscriptionDto dto);
    Task<SubscriptionDto> GetSubscription(string refClientId);
    Task<string> GetItemCodeByPlanCode(string planCode, int type);
}
