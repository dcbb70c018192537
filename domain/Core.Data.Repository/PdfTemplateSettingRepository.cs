/*
 * Reads the PDF template settings of a company profile: the whole list without tracking, or a
 * single setting by document code.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class PdfTemplateSettingRepository : Repository<PdfTemplateSetting>, IPdfTemplateSettingRepository
{
    public PdfTemplateSettingRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<List<PdfTemplateSetting>> GetByCompanyProfileIdAsync(string companyProfileId)
        => await DbSet.AsNoTracking().Where(s => s.CompanyProfileId == companyProfileId).OrderBy(s => s.DocumentCode).ToListAsync();

    /// <summary>
    /// When several rows share the profile and document code, the one with the highest
    /// PdfTemplateSettingId wins. The row is tracked, so changes made to it can be saved.
    /// </summary>
    public async Task<PdfTemplateSetting> GetByCompanyProfileIdAndDocumentCodeAsync(string companyProfileId, string documentCode)
        => await DbSet.Where(s => s.CompanyProfileId == companyProfileId && s.DocumentCode == documentCode)
            .OrderByDescending(s => s.PdfTemplateSettingId).FirstOrDefaultAsync();
}
