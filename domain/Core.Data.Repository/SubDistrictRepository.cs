/*
 * Provides data access for SubDistrict entities through the shared generic Repository base.
 */
namespace valdaRia.Core.Data.Repository;

public class SubDistrictRepository : Repository<SubDistrict>, ISubDistrictRepository
{
    public SubDistrictRepository(ValdaRiaDbContext context) : base(context)
    {
    }
}
