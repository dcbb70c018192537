/*
 * Reads the language table untracked: all rows ordered by LanguageId, or one row by id, null when
 * absent.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class LanguageRepository : Repository<Language>, ILanguageRepository
{
    public LanguageRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<List<Language>> GetAllLanguages()
        => await DbSet.AsNoTracking().OrderBy(l => l.LanguageId).ToListAsync();

    public async Task<Language> GetLanguageById(long languageId)
        => await DbSet.AsNoTracking().FirstOrDefaultAsync(l => l.LanguageId == languageId);
}
