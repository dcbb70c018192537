/*
 * Reads a Venio customer by code and creates a Venio task, returning success as a bool.
 */
namespace valdaRia.Delivery.Domain.Interfaces.Venio;

public interface IVenioService
{
    Task<VenioCustomerDto> GetCustomerByCustomerCode(string customerCode, CancellationToken cancellationToken);
    Task<bool> CreateTaskAsync(VenioCreationTaskDto task, CancellationToken cancellationToken);
}
