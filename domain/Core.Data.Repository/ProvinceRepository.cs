/*
 * Exposes only the generic Repository operations for Province rows.
 */
namespace valdaRia.Core.Data.Repository;

public class ProvinceRepository : Repository<Province>, IProvinceRepository
{
    public ProvinceRepository(ValdaRiaDbContext context) : base(context)
    {
    }
}
