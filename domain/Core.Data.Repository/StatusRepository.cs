/*
 * Provides data access for Status entities through the shared generic Repository base.
 */
namespace valdaRia.Core.Data.Repository;

public class StatusRepository : Repository<Status>, IStatusRepository
{
    public StatusRepository(ValdaRiaDbContext context) : base(context)
    {
    }
}
