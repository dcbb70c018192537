namespace valdaRia.Core.Domain.Interfaces;

public interface IMasterTypeRepository : IRepository<MasterType>
{
    Task<string> GetValueByDefaultConfigAsync(DefaultConfig defaultConfig, CancellationToken cancellationToken);
    // Active master types under the given category.
    Task<List<MasterType>> GetMasterTypesV2(string category, CancellationToken cancellationToken);
}
