using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CompanyStorageProviderRepository : Repository<CompanyStorageProvider>, ICompanyStorageProviderRepository
{
    public CompanyStorageProviderRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// When several active providers exist, the one with the highest id wins. Returns null when
    /// none is active.
    /// </summary>
    public async Task<CompanyStorageProvider> GetByCompanyCodeAsync(string companyCode)
        => await DbSet.AsNoTracking().Where(s => s.CompanyCode == companyCode && s.IsActive)
            .OrderByDescending(s => s.CompanyStorageProviderId).FirstOrDefaultAsync();

    public async Task CreateAsync(CompanyStorageProvider companyStorageProvider, CancellationToken cancellationToken)
    {
        await DbSet.AddAsync(companyStorageProvider, cancellationToken);
        await Db.SaveChangesAsync(cancellationToken);
    }
}
