/*
 * Loads a document's history rows and fills their display fields from other tables in three
 * queries: the history rows, the document's job task detail with a template token, and the users
 * who created the rows. The fields are set in memory on untracked rows, and no save happens here.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class JobTaskDetailHistoryRepository : Repository<JobTaskDetailHistory>, IJobTaskDetailHistoryRepository
{
    public JobTaskDetailHistoryRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // The document's timeline, oldest first, with the creating user's name and picture and the
    // document's number, template token and current status.
    public async Task<List<JobTaskDetailHistory>> GetAsync(string eTaxNo, string documentNo, string companyCode)
    {
        // A null or empty companyCode skips the company filter.
        var histories = await DbSet.AsNoTracking()
            .Where(h => h.EtaxNo == eTaxNo && h.DocumentNo == documentNo && (companyCode == null || companyCode == "" || h.CompanyCode == companyCode))
            .OrderBy(h => h.DateCreated).ThenBy(h => h.Id)
            .ToListAsync();
        // With no history rows, the detail and user queries are skipped.
        if (histories.Count == 0) return histories;

        // The detail is matched on eTax and document number only, not on companyCode, and if
        // several match, the first one the database returns is used. For the token, an active one
        // is preferred, then the newest one for the detail's company, product and template.
        var detail = await Db.JobTaskDetails.AsNoTracking()
            .Where(d => d.EtaxNo == eTaxNo && d.DocumentNo == documentNo)
            .Select(d => new
            {
                d.StatusId,
                Token = Db.TemplateTokens
                    .Where(t => t.CompanyCode == d.CompanyCode && t.ProductCode == d.ProductCode && t.TemplateNo == d.TemplateNo)
                    .OrderByDescending(t => t.IsActive).ThenByDescending(t => t.DateCreated).Select(t => t.Token).FirstOrDefault()
            })
            .FirstOrDefaultAsync();
        // Blank ids are dropped and duplicates removed, so a single Contains query loads every
        // needed user.
        var userIds = histories.Where(h => !string.IsNullOrWhiteSpace(h.CreatedByUserId)).Select(h => h.CreatedByUserId).Distinct().ToList();
        var users = await Db.Users.AsNoTracking().Where(u => userIds.Contains(u.UserId))
            .Select(u => new { u.UserId, u.DisplayName, u.PictureUrl }).ToListAsync();

        foreach (var history in histories)
        {
            // A row whose user is not found gets a null name and picture.
            var user = users.FirstOrDefault(u => u.UserId == history.CreatedByUserId);
            history.CreatedFullName = user?.DisplayName;
            history.CreatedPictureUrl = user?.PictureUrl;
            // MainDocumentNo copies the row's own DocumentNo. Every row gets the same token and
            // status, which are the detail's current ones, or null when there is no detail.
            history.MainDocumentNo = history.DocumentNo;
            history.MainTemplateToken = detail?.Token;
            history.StatusId = detail?.StatusId;
        }
        return histories;
    }
}
