/*
 * Reads master-type lookup rows without tracking: one configuration value keyed by an enum's
 * numeric value, or the active child rows of a parent picked by its Code.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class MasterTypeRepository : Repository<MasterType>, IMasterTypeRepository
{
    public MasterTypeRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// The enum member's integer value is used as the MasterTypeId, and the result is null when no
    /// row has that id.
    /// </summary>
    public async Task<string> GetValueByDefaultConfigAsync(DefaultConfig defaultConfig, CancellationToken cancellationToken)
        => await DbSet.AsNoTracking().Where(m => m.MasterTypeId == (int)defaultConfig).Select(m => m.Value).FirstOrDefaultAsync(cancellationToken);

    // The category is the Code of the parent row; its active children are returned in sequence.
    public async Task<List<MasterType>> GetMasterTypesV2(string category, CancellationToken cancellationToken)
    {
        // This stays an unexecuted query, so it runs as a subquery of the next statement. The cast
        // to int? lets Contains compare with the nullable ParentId, and every parent sharing the
        // Code contributes its children.
        var parentIds = DbSet.Where(m => m.Code == category).Select(m => (int?)m.MasterTypeId);
        return await DbSet.AsNoTracking().Where(m => m.IsActive && parentIds.Contains(m.ParentId))
            .OrderBy(m => m.Sequence).ThenBy(m => m.MasterTypeId).ToListAsync(cancellationToken);
    }
}
