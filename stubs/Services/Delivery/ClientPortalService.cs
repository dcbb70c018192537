// Stands in for the Client Portal service client (a client's current subscription and customer code), answering from the shared BillingState.
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Delivery.Domain.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.Billing;

namespace valdaRia.Delivery.Application.Services;

public class ClientPortalService : IClientPortalService
{
    private const string SuccessCode = "1000";
    private const string NotFoundCode = "4004";

    private readonly BillingState state;

    public ClientPortalService() : this(BillingState.Instance)
    {
    }

    public ClientPortalService(BillingState state)
    {
        this.state = state ?? BillingState.Instance;
    }

    // The portal's envelope: code "1000" with the subscription, or "4004" with no data.
    public Task<ServiceResponseViewModel<CurrentSubscriptionModel>> GetCurrentSubscriptionInternalAsync(int clientId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var subscription = state.GetSubscription(BillingState.ValdaRiaProductId, clientId);
        return Task.FromResult(new ServiceResponseViewModel<CurrentSubscriptionModel>
        {
            Status = subscription == null
                ? new ServiceResponseStatusViewModel { Code = NotFoundCode, Description = "No subscription" }
                : new ServiceResponseStatusViewModel { Code = SuccessCode, Description = "Success" },
            Data = subscription
        });
    }

    public Task<CustomerSubscriptionModel> GetCustomerSubscriptionAsync(int clientId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new CustomerSubscriptionModel { CustomerCode = state.GetCustomerCode(clientId) });
    }
}
