/*
 * Reads and creates user authorizations for each user and product. CreateUserAuthorization skips
 * the insert when an active row already exists for that pair. New rows use the product code as
 * their section name.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class UserAuthorizationRepository : Repository<UserAuthorization>, IUserAuthorizationRepository
{
    public UserAuthorizationRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns tracked rows, inactive ones included, so callers can change and save them.
    /// </summary>
    public async Task<List<UserAuthorization>> GetByUserId(string userId)
        => await DbSet.Where(a => a.UserId == userId).ToListAsync();

    public async Task<List<UserAuthorization>> GetByProductCode(List<string> productCodes)
    {
        // A null list matches nothing and yields an empty list.
        var codes = productCodes ?? new List<string>();
        return await DbSet.AsNoTracking().Where(a => codes.Contains(a.ProductCode)).OrderBy(a => a.UserAuthorizationId).ToListAsync();
    }

    public async Task<bool> CreateUserAuthorization(string userId, string productCode, string companyCode, string createdBy)
    {
        // An existing active authorization counts as success without saving. An inactive one does
        // not block a new row, so both then exist.
        if (await DbSet.AnyAsync(a => a.UserId == userId && a.ProductCode == productCode && a.IsActive))
        {
            return true;
        }
        DbSet.Add(new UserAuthorization
        {
            UserId = userId,
            ProductCode = productCode,
            SectionName = productCode,
            IsActive = true,
            DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
            CreatedBy = createdBy
        });
        return await Db.SaveChangesAsync() > 0;
    }
}
