// Stands in for the Venio CRM client: customer look-up by customer code and task creation, kept in VenioState.
using valdaRia.Delivery.Domain.Interfaces.Venio;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Stubs.Services.Delivery;

namespace valdaRia.Delivery.Application.Services;

public class VenioService : IVenioService
{
    private readonly VenioState state;

    public VenioService() : this(VenioState.Instance)
    {
    }

    public VenioService(VenioState state)
    {
        this.state = state ?? VenioState.Instance;
    }

    // The customer registered under the code, or null.
    public Task<VenioCustomerDto> GetCustomerByCustomerCode(string customerCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(state.GetCustomer(customerCode));
    }

    // Records the task; false (nothing recorded) when it names no known customer or has no subject.
    public Task<bool> CreateTaskAsync(VenioCreationTaskDto task, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (task == null || string.IsNullOrWhiteSpace(task.Subject) || !state.HasCustomerId(task.CustomerId))
            return Task.FromResult(false);

        state.AddTask(task);
        return Task.FromResult(true);
    }
}
