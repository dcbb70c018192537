/*
 * Pages the job summaries built by JobTaskRepository.Summaries through the MUI grid, newest jobs
 * first.
 */
namespace valdaRia.Core.Data.Repository;

public class JobTaskV2Repository : Repository<JobTask>, IJobTaskV2Repository
{
    public JobTaskV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<MuiDataGridResponse<JobTaskSummary>> GetTasks(string companyCode, MuiDataGridQueryOption query, DateTime dayRecordDisplayLimit) =>
        JobTaskRepository.Summaries(Db, companyCode, dayRecordDisplayLimit).OrderByDescending(t => t.DateCreated).ToMuiGridAsync(query);
}
