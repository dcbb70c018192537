/*
 * Subscription data cut down to the customer code, returned by
 * IClientPortalService.GetCustomerSubscriptionAsync.
 */
namespace valdaRia.Delivery.Domain.Models;

public class CustomerSubscriptionModel
{
    public string CustomerCode { get; set; }
}
