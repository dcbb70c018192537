/*
 * Reads users without tracking, one at a time with their language loaded or in bulk by id.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class UserRepository : Repository<User>, IUserRepository
{
    public UserRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<User> GetUserByIdAsync(string userId)
        => await DbSet.AsNoTracking().Include(u => u.Language).FirstOrDefaultAsync(u => u.UserId == userId);

    public async Task<List<User>> GetUserByIdsAsync(List<string> userIds)
    {
        // Null and repeated ids are removed first. A null or empty list returns an empty result
        // without querying.
        var ids = (userIds ?? new List<string>()).Where(id => id != null).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new List<User>();
        }
        return await DbSet.AsNoTracking().Where(u => ids.Contains(u.UserId)).ToListAsync();
    }

    /// <summary>
    /// Differs from GetUserByIdAsync only by also loading the user's company.
    /// </summary>
    public async Task<User> GetSystemUserByIdAsync(string userId)
        => await DbSet.AsNoTracking().Include(u => u.CompanyCodeNavigation).Include(u => u.Language)
            .FirstOrDefaultAsync(u => u.UserId == userId);
}
