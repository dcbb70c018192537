/*
 * Looks up and stores template tokens. Lookups match only active tokens and are not tracked. New
 * tokens are stamped with the creator, the current zoned time and an active flag, then saved at
 * once.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class TemplateTokenRepository : Repository<TemplateToken>, ITemplateTokenRepository
{
    public TemplateTokenRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<TemplateToken> GetByToken(string token) =>
        DbSet.AsNoTracking().FirstOrDefaultAsync(t => t.Token == token && t.IsActive);

    public async Task AddTemplateToken(TemplateToken templateToken, string createdBy)
    {
        templateToken.CreatedBy = createdBy;
        templateToken.DateCreated = ZonedDateTimeHelper.Now;
        templateToken.IsActive = true;
        await DbSet.AddAsync(templateToken);
        await Db.SaveChangesAsync();
    }
}
