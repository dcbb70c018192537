/*
 * Reads and updates requests that arrive with a LINE user id and LIFF id, for the company grid and
 * per-user lists. Writes load the tracked row, change it and save immediately.
 * UpdateLineUserIdByGuestGuIdAsync moves requests saved under a guest id onto the LINE user.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class JobTaskRequestsRepository : Repository<JobTaskRequests>, IJobTaskRequestsRepository
{
    public JobTaskRequestsRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// The company code is compared exactly here, with no empty-means-all rule. Newest requests
    /// come first, and creation time breaks ties.
    /// </summary>
    public Task<MuiDataGridResponse<JobTaskRequestDto>> GetJobRequestSummaries(string companyCode, MuiDataGridQueryOption query) =>
        DbSet.AsNoTracking()
            .Where(r => r.CompanyCode == companyCode)
            .Select(r => new JobTaskRequestDto
            {
                JobTaskRequestId = r.JobTaskRequestId,
                CompanyCode = r.CompanyCode,
                LineUserId = r.LineUserId,
                LiffId = r.LiffId,
                BuyerName = r.BuyerName,
                DocumentNo = r.DocumentNo,
                ReceiptNo = r.ReceiptNo,
                RefDocumentMetadata = r.RefDocumentMetadata,
                TaxSchemeId = r.TaxSchemeId,
                EmailAddress = r.EmailAddress,
                PhoneNumber = r.PhoneNumber,
                Total = r.Total,
                DateRequest = r.DateRequest,
                JobType = r.JobType,
                StatusId = r.StatusId,
                DateCreated = r.DateCreated,
                CreatedBy = r.CreatedBy,
                DateModified = r.DateModified,
                ModifiedBy = r.ModifiedBy
            })
            .OrderByDescending(r => r.DateRequest).ThenByDescending(r => r.DateCreated)
            .ToMuiGridAsync(query);

    /// <summary>
    /// Counts only requests still at JobRequestStatus.New.
    /// </summary>
    public Task<int> GetCountNewJobRequest(string companyCode) =>
        DbSet.CountAsync(r => r.CompanyCode == companyCode && r.StatusId == (int)JobRequestStatus.New);

    public Task<List<JobTaskRequests>> GetJobRequestByUID(string lineUserId) =>
        DbSet.AsNoTracking().Where(r => r.LineUserId == lineUserId).OrderByDescending(r => r.DateRequest).ThenByDescending(r => r.DateCreated).ToListAsync();

    /// <summary>
    /// Tracked, and a null or empty companyCode matches all companies.
    /// </summary>
    public Task<List<JobTaskRequests>> GetJobRequestByLiffId(string liffId, string companyCode) =>
        DbSet.Where(r => r.LiffId == liffId && (companyCode == null || companyCode == "" || r.CompanyCode == companyCode)).ToListAsync();

    public Task<JobTaskRequests> GetJobRequestByKey(Guid jobTaskRequestId) =>
        DbSet.FirstOrDefaultAsync(r => r.JobTaskRequestId == jobTaskRequestId);

    // The stored row of the given request gets the status; null when it is not stored.
    public async Task<JobTaskRequests> UpdateStatus(int statusId, JobTaskRequests jobTaskRequest)
    {
        // A null request returns null without a query. The row is looked up by key, so only the
        // id, and ModifiedBy when given, are read from the argument.
        if (jobTaskRequest == null) return null;
        var stored = await DbSet.FirstOrDefaultAsync(r => r.JobTaskRequestId == jobTaskRequest.JobTaskRequestId);
        if (stored == null) return null;
        stored.StatusId = statusId;
        stored.DateModified = ZonedDateTimeHelper.Now;
        // A blank ModifiedBy keeps the stored value.
        if (!string.IsNullOrEmpty(jobTaskRequest.ModifiedBy)) stored.ModifiedBy = jobTaskRequest.ModifiedBy;
        await Db.SaveChangesAsync();
        return stored;
    }

    public async Task<JobTaskRequests> AddJobTaskRequest(JobTaskRequests jobTaskRequest)
    {
        await DbSet.AddAsync(jobTaskRequest);
        // Null when SaveChangesAsync reports no rows written.
        return await Db.SaveChangesAsync() > 0 ? jobTaskRequest : null;
    }

    // Requests made as a guest (the guest id stored as LINE user id) move to the LINE user.
    public async Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, string guestGuId)
    {
        // Both ids are required; false when either is missing or no request carries the guest id.
        if (string.IsNullOrEmpty(lineUserId) || string.IsNullOrEmpty(guestGuId)) return false;
        var requests = await DbSet.Where(r => r.LineUserId == guestGuId).ToListAsync();
        if (requests.Count == 0) return false;
        var now = ZonedDateTimeHelper.Now;
        foreach (var request in requests)
        {
            request.LineUserId = lineUserId;
            request.DateModified = now;
        }
        return await Db.SaveChangesAsync() > 0;
    }
}
