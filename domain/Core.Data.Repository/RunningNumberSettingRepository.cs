/*
 * Reads a company's running-number settings and checks whether a prefix is already taken.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class RunningNumberSettingRepository : Repository<RunningNumberSetting>, IRunningNumberSettingRepository
{
    public RunningNumberSettingRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<List<RunningNumberSetting>> GetByCompanyCode(string companyCode)
        => await DbSet.Where(s => s.CompanyCode == companyCode).OrderBy(s => s.DocumentCode).ThenBy(s => s.Id).ToListAsync();

    /// <summary>
    /// True only when another active setting of the company, under a different document code, uses
    /// the same prefix. Inactive settings and the caller's own document code never count.
    /// </summary>
    public async Task<bool> IsPrefixInUseAsync(string companyCode, string prefix, string documentCode)
        => await DbSet.AnyAsync(s => s.CompanyCode == companyCode && s.IsActive && s.Prefix == prefix && s.DocumentCode != documentCode);
}
