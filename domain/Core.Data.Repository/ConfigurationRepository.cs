/*
 * Reads one configuration value whose row id is the numeric value of a ConfigType member; an id
 * with no row gives null.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class ConfigurationRepository : Repository<Configuration>, IConfigurationRepository
{
    public ConfigurationRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<string> GetValueByIdAsync(ConfigType configType)
        => await DbSet.AsNoTracking().Where(c => c.ConfigurationId == (int)configType).Select(c => c.Value).FirstOrDefaultAsync();
}
