namespace valdaRia.Core.Domain.Interfaces;

public interface IConfigurationRepository : IRepository<Configuration>
{
    // The stored value of the configuration row, or null.
    Task<string> GetValueByIdAsync(ConfigType configType);
}
