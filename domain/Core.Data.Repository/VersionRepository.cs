/*
 * Reads and writes the application's version record, treating the row with the highest VersionId
 * as the current one.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class VersionRepository : Repository<AppVersion>, IVersionRepository
{
    public VersionRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// The read is untracked, so the returned entity is a snapshot; it is null when the table has
    /// no rows.
    /// </summary>
    public async Task<AppVersion> GetVersion()
        => await DbSet.AsNoTracking().OrderByDescending(v => v.VersionId).FirstOrDefaultAsync();

    // Updates the single version row, creating it when the table is empty.
    public async Task<AppVersion> UpdateVersion(string versionNumber)
    {
        // Unlike GetVersion this query is tracked, so the assignments below are saved; if several
        // rows exist, the highest VersionId is the one changed.
        var version = await DbSet.OrderByDescending(v => v.VersionId).FirstOrDefaultAsync();
        if (version == null)
        {
            version = new AppVersion();
            DbSet.Add(version);
        }
        version.VersionNumber = versionNumber;
        version.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        await Db.SaveChangesAsync();
        return version;
    }
}
