/*
 * Stores API keys and looks them up by company and by hashed key. Every read and the deactivation
 * only see rows with IsActive set, so a deactivated key disappears from all lookups while its row
 * stays in the table.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class ApiKeyRepository : Repository<ApiKey>, IApiKeyRepository
{
    public ApiKeyRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns the number of active keys for the company rather than a flag; zero means none.
    /// </summary>
    public async Task<int> IsApiKeyCountByCompanyCode(string companyCode)
        => await DbSet.CountAsync(k => k.CompanyCode == companyCode && k.IsActive);

    public async Task<int> CreateApiKey(ApiKey apiKey)
    {
        DbSet.Add(apiKey);
        return await Db.SaveChangesAsync();
    }

    public async Task<bool> IsApiKeyExistsAsync(string hashedKey)
        => await DbSet.AnyAsync(k => k.HashedKey == hashedKey && k.IsActive);

    public async Task<ApiKey> GetApiKeyByTokenAsync(string hashedKey)
        => await DbSet.AsNoTracking().FirstOrDefaultAsync(k => k.HashedKey == hashedKey && k.IsActive);

    public async Task<List<ApiKey>> GetAllActiveKeyByCompanyCode(string companyCode)
        => await DbSet.AsNoTracking().Where(k => k.CompanyCode == companyCode && k.IsActive).OrderBy(k => k.DateCreated).ToListAsync();

    /// <summary>
    /// Returns 0 when no active key has this id, including a key that is already deactivated;
    /// otherwise it returns the row count that SaveChangesAsync reports.
    /// </summary>
    public async Task<int> InActiveApiKey(int apiKeyId)
    {
        var apiKey = await DbSet.FirstOrDefaultAsync(k => k.ApiKeyId == apiKeyId && k.IsActive);
        if (apiKey == null)
        {
            return 0;
        }
        apiKey.IsActive = false;
        apiKey.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        return await Db.SaveChangesAsync();
    }
}
