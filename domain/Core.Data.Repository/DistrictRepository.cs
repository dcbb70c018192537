/*
 * Gives District rows the operations of the base Repository and adds none of its own.
 */
namespace valdaRia.Core.Data.Repository;

public class DistrictRepository : Repository<District>, IDistrictRepository
{
    public DistrictRepository(ValdaRiaDbContext context) : base(context)
    {
    }
}
