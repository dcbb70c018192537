/*
 * Reads request logs without tracking, either by Id or as the newest log of a job. When several
 * logs of a job share the same DateCreated, the higher Id wins.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class RequestLogRepository : Repository<RequestLog>, IRequestLogRepository
{
    public RequestLogRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // The latest log of the job.
    public Task<RequestLog> GetLogByEtaxNo(string eTaxNo) =>
        DbSet.AsNoTracking().Where(l => l.EtaxNo == eTaxNo).OrderByDescending(l => l.DateCreated).ThenByDescending(l => l.Id).FirstOrDefaultAsync();

    public Task<RequestLog> GetLogByIdAsync(long id) => DbSet.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id);
}
