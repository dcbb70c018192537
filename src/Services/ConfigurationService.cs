/*
 * Reads the background service API endpoint from the configuration repository by its config type.
 * The result may be null when no value is stored.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Core.Application.Services
{
  public class ConfigurationService : IConfigurationService
  {
    private readonly IConfigurationRepository configurationRepository;

    public ConfigurationService(IConfigurationRepository configurationRepository)
    {
      this.configurationRepository = configurationRepository;
    }

    public Task<string?> GetBackgroundServiceApiEndpointAsync()
    {
      return configurationRepository.GetValueByIdAsync(ConfigType.BackgroundServiceApiEndPoint);
    }
  }
}
