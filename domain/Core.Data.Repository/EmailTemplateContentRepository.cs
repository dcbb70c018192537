/*
 * Finds one company's email template content by display id and language, untracked, with its
 * template loaded. With isActiveOnly, both the content and its template must be active. Among the
 * matches the highest Version wins, the highest content id breaks a tie, and null comes back when
 * nothing matches.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class EmailTemplateContentRepository : Repository<EmailTemplateContent>, IEmailTemplateContentRepository
{
    public EmailTemplateContentRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // The latest version of the company's content in that language; display ids are numbered per company.
    public async Task<EmailTemplateContent> GetByDisplayTemplateIdAndLanguageCodeAsync(string companyCode, int displayTemplateId, string languageCode, bool isActiveOnly)
        => await DbSet.AsNoTracking().Include(c => c.EmailTemplate)
            .Where(c => c.EmailTemplate.CompanyCode == companyCode && c.DisplayTemplateId == displayTemplateId && c.LanguageCode == languageCode
                && (!isActiveOnly || (c.IsActive && c.EmailTemplate.IsActive)))
            .OrderByDescending(c => c.Version).ThenByDescending(c => c.EmailTemplateContentId)
            .FirstOrDefaultAsync();
}
