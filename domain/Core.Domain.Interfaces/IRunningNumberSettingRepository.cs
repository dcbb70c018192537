namespace valdaRia.Core.Domain.Interfaces;

public interface IRunningNumberSettingRepository : IRepository<RunningNumberSetting>
{
    Task<List<RunningNumberSetting>> GetByCompanyCode(string companyCode);
    // True when another active setting of the company uses the prefix for a different document code.
    Task<bool> IsPrefixInUseAsync(string companyCode, string prefix, string documentCode);
}
