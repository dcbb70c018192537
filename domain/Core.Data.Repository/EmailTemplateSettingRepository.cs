/*
 * Reads the email template settings of a company profile: either the one for a single document
 * code, or all of them untracked and ordered by document code.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class EmailTemplateSettingRepository : Repository<EmailTemplateSetting>, IEmailTemplateSettingRepository
{
    public EmailTemplateSettingRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Unlike the list below, this query is not marked AsNoTracking. When a profile has several
    /// rows for one document code, the row with the highest EmailTemplateSettingId is taken; null
    /// when none match.
    /// </summary>
    public async Task<EmailTemplateSetting> GetByCompanyProfileIdAndDocumentCodeAsync(string companyProfileId, string documentCode)
        => await DbSet.Where(s => s.CompanyProfileId == companyProfileId && s.DocumentCode == documentCode)
            .OrderByDescending(s => s.EmailTemplateSettingId).FirstOrDefaultAsync();

    public async Task<List<EmailTemplateSetting>> GetByCompanyProfileIdAsync(string companyProfileId)
        => await DbSet.AsNoTracking().Where(s => s.CompanyProfileId == companyProfileId).OrderBy(s => s.DocumentCode).ToListAsync();
}
