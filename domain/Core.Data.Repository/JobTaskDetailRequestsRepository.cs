/*
 * Reads one detail request together with its parent request, and stores a new detail request,
 * saving immediately.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class JobTaskDetailRequestsRepository : Repository<JobTaskDetailRequests>, IJobTaskDetailRequestsRepository
{
    public JobTaskDetailRequestsRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Untracked with the parent loaded; null when no row has that request id.
    /// </summary>
    public Task<JobTaskDetailRequests> GetJobDetailRequest(Guid jobTaskRequestId) =>
        DbSet.AsNoTracking().Include(d => d.JobTaskRequests).FirstOrDefaultAsync(d => d.JobTaskRequestId == jobTaskRequestId);

    public async Task AddJobDetailRequest(JobTaskDetailRequests jobTaskDetailRequest)
    {
        await DbSet.AddAsync(jobTaskDetailRequest);
        await Db.SaveChangesAsync();
    }
}
