/*
 * Finds an RdProfile by its ProfileCode. If the code is repeated, the row with the lowest
 * RdProfileId is returned, and null when there is none.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class RdProfileRepository : Repository<RdProfile>, IRdProfileRepository
{
    public RdProfileRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<RdProfile> FindByProfileCodeAsync(string profileCode)
        => await DbSet.Where(p => p.ProfileCode == profileCode).OrderBy(p => p.RdProfileId).FirstOrDefaultAsync();
}
