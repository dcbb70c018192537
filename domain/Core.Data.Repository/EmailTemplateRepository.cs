/*
 * Reads a company's email templates with their contents, for display and for update. The display
 * lookup loads only the active contents untracked. The update lookup goes through
 * ByDisplayTemplateId, which loads every content tracked so the caller's changes can be saved.
 * When several templates hold the display id, the one with the lowest EmailTemplateId is taken.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class EmailTemplateRepository : Repository<EmailTemplate>, IEmailTemplateRepository
{
    /// <summary>
    /// Templates holding any content with this display id are left out of both counts.
    /// </summary>
    private const int DefaultDisplayTemplateId = 1;

    public EmailTemplateRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns every template of the company with all its contents, active or not, ordered by id.
    /// </summary>
    public async Task<List<EmailTemplate>> GetByCompanyCodeAsync(string companyCode)
        => await DbSet.AsNoTracking().Include(t => t.EmailTemplateContents)
            .Where(t => t.CompanyCode == companyCode).OrderBy(t => t.EmailTemplateId).ToListAsync();

    // For reading: only the active (latest) contents; the update reads them all.
    public async Task<EmailTemplate> GetByDisplayTemplateIdAndCompanyCodeAsync(int displayTemplateId, string companyCode)
        => await DbSet.AsNoTracking().Include(t => t.EmailTemplateContents.Where(c => c.IsActive))
            .Where(t => t.CompanyCode == companyCode && t.EmailTemplateContents.Any(c => c.DisplayTemplateId == displayTemplateId))
            .OrderBy(t => t.EmailTemplateId).FirstOrDefaultAsync();

    /// <summary>
    /// AsTracking overrides any untracked default, so the returned template and its contents can be
    /// changed and then saved.
    /// </summary>
    public async Task<EmailTemplate> GetByDisplayTemplateIdAndCompanyCodeForUpdateAsync(int displayTemplateId, string companyCode)
        => await ByDisplayTemplateId(displayTemplateId, companyCode).AsTracking().FirstOrDefaultAsync();

    public async Task<EmailTemplateCount> GetTemplateCountByCompanyCodeAsync(string companyCode)
    {
        // Both counts use this one filter and run as two queries. For example, 5 templates without
        // display id 1, 3 of them active, give TotalCount 5 and ActiveCount 3.
        var templates = DbSet.Where(t => t.CompanyCode == companyCode
            && !t.EmailTemplateContents.Any(c => c.DisplayTemplateId == DefaultDisplayTemplateId));
        return new EmailTemplateCount
        {
            CompanyCode = companyCode,
            TotalCount = await templates.CountAsync(),
            ActiveCount = await templates.CountAsync(t => t.IsActive)
        };
    }

    private IQueryable<EmailTemplate> ByDisplayTemplateId(int displayTemplateId, string companyCode)
        => DbSet.Include(t => t.EmailTemplateContents)
            .Where(t => t.CompanyCode == companyCode && t.EmailTemplateContents.Any(c => c.DisplayTemplateId == displayTemplateId))
            .OrderBy(t => t.EmailTemplateId);
}
