/*
 * Job-task data access that returns one MUI data grid page of a company's task summaries, limited
 * by a record display date.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskV2Repository : IRepository<JobTask>
{
    Task<MuiDataGridResponse<JobTaskSummary>> GetTasks(string companyCode, MuiDataGridQueryOption query, DateTime dayRecordDisplayLimit);
}
