/*
 * Reads job headers as summaries for the grids, and updates a job's status or regeneration time.
 * Summaries filters by company and display limit and resolves product and status names through
 * subqueries. The MUI version in JobTaskV2Repository reuses it. GetJobTasksByCompanyCode selects
 * the jobs eligible for regeneration by company, date range and job numbers.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class JobTaskRepository : Repository<JobTask>, IJobTaskRepository
{
    public JobTaskRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // Jobs of the company (every company when none is given) created on or after the display limit.
    internal static IQueryable<JobTaskSummary> Summaries(ValdaRiaDbContext db, string companyCode, DateTime dayRecordDisplayLimit) =>
        from t in db.JobTasks.AsNoTracking()
        where (companyCode == null || companyCode == "" || t.CompanyCode == companyCode) && t.DateCreated >= dayRecordDisplayLimit
        select new JobTaskSummary
        {
            // ProductName and StatusName are subqueries and are null when no product or status row
            // matches.
            EtaxNo = t.EtaxNo,
            JobOrderNo = t.JobOrderNo,
            CompanyCode = t.CompanyCode,
            ProductCode = t.ProductCode,
            ProductName = db.Products.Where(p => p.ProductCode == t.ProductCode && p.TemplateNo == t.TemplateNo).Select(p => p.ProductName).FirstOrDefault(),
            TemplateNo = t.TemplateNo,
            JobType = t.JobType,
            DataFileName = t.DataFileName,
            CountFile = t.CountFile,
            SuccessQty = t.SuccessQty,
            FailQty = t.FailQty,
            StatusId = t.StatusId,
            StatusName = db.Statuses.Where(s => s.StatusId == t.StatusId).Select(s => s.StatusName).FirstOrDefault(),
            ErrorMessage = t.ErrorMessage,
            DateCreated = t.DateCreated,
            CreatedBy = t.CreatedBy,
            DateCompleted = t.DateCompleted
        };

    /// <summary>
    /// The display limit applies here too, so a job created before it returns null even though it
    /// exists.
    /// </summary>
    public Task<JobTaskSummary> GetTaskById(string eTaxNo, string companyCode, DateTime dayRecordDisplayLimit) =>
        Summaries(Db, companyCode, dayRecordDisplayLimit).FirstOrDefaultAsync(t => t.EtaxNo == eTaxNo);

    public Task<ListWithIndexOf<JobTaskSummary>> GetTasks(string companyCode, SyncfusionDataAdapterRequest adapterRequest, DateTime dayRecordDisplayLimit) =>
        Summaries(Db, companyCode, dayRecordDisplayLimit).OrderByDescending(t => t.DateCreated).ToSyncfusionGridAsync(adapterRequest);

    /// <summary>
    /// The job row is tracked and changed in place. Null when no job has that number. Its documents
    /// are not touched.
    /// </summary>
    public async Task<JobTask> UpdateJobStatusByJobNo(string eTaxNo, JobStatus status)
    {
        var task = await DbSet.FirstOrDefaultAsync(t => t.EtaxNo == eTaxNo);
        if (task == null) return null;
        task.StatusId = (int)status;
        task.DateModified = ZonedDateTimeHelper.Now;
        await Db.SaveChangesAsync();
        return task;
    }

    public async Task<int> UpdateJobTaskDateRegenerateAsync(string eTaxNo)
    {
        var task = await DbSet.FirstOrDefaultAsync(t => t.EtaxNo == eTaxNo);
        // 0 when no job has that number; otherwise the count of saved rows.
        if (task == null) return 0;
        task.DateRegenerate = ZonedDateTimeHelper.Now;
        return await Db.SaveChangesAsync();
    }

    // Jobs of the company that have at least one successful document, in the date range and
    // limited to the given job numbers when any are given.
    public Task<List<JobTask>> GetJobTasksByCompanyCode(ReGenerateDocumentDto reGenerateDocument)
    {
        // The Any over JobTaskDetails becomes an EXISTS subquery, so a job with no Success
        // document is never returned.
        var query = DbSet.AsNoTracking().Where(t => t.CompanyCode == reGenerateDocument.CompanyCode
            && t.JobTaskDetails.Any(d => d.StatusId == (int)JobStatus.Success));
        if (reGenerateDocument.DateStart.HasValue)
        {
            var start = reGenerateDocument.DateStart.Value;
            query = query.Where(t => t.DateCreated >= start);
        }
        if (reGenerateDocument.DateEnd.HasValue)
        {
            var end = reGenerateDocument.DateEnd.Value;
            // An end value at exact midnight is read as a whole day and moved to the next
            // midnight. An end value with a time stays an exclusive bound at that time.
            if (end.TimeOfDay == TimeSpan.Zero) end = end.AddDays(1);
            query = query.Where(t => t.DateCreated < end);
        }
        // Blank job numbers are dropped. A null or all-blank list applies no job filter.
        var etaxNos = reGenerateDocument.EtaxNos?.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        if (etaxNos?.Count > 0)
        {
            query = query.Where(t => etaxNos.Contains(t.EtaxNo));
        }
        return query.OrderBy(t => t.DateCreated).ToListAsync();
    }
}
