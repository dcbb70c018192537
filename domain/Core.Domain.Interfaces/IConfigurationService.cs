/*
 * Contract that returns the background service API endpoint as a string.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IConfigurationService
{
    Task<string> GetBackgroundServiceApiEndpointAsync();
}
