/*
 * PDF template settings of a company profile: all of them, or the one for a given document code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IPdfTemplateSettingRepository : IRepository<PdfTemplateSetting>
{
    Task<List<PdfTemplateSetting>> GetByCompanyProfileIdAsync(string companyProfileId);
    Task<PdfTemplateSetting> GetByCompanyProfileIdAndDocumentCodeAsync(string companyProfileId, string documentCode);
}
