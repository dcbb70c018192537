/*
 * Reads subscription data for a client id; the internal call returns the whole reply envelope, and
 * the other returns only the model.
 */
namespace valdaRia.Delivery.Domain.Interfaces;

public interface IClientPortalService
{
    Task<ServiceResponseViewModel<CurrentSubscriptionModel>> GetCurrentSubscriptionInternalAsync(int clientId, CancellationToken cancellationToken);
    Task<CustomerSubscriptionModel> GetCustomerSubscriptionAsync(int clientId, CancellationToken cancellationToken);
}
