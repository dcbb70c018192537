/*
 * Repository contract that reads a company profile's e-mail template settings, either all of them
 * or the one for a document code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateSettingRepository : IRepository<EmailTemplateSetting>
{
    Task<EmailTemplateSetting> GetByCompanyProfileIdAndDocumentCodeAsync(string companyProfileId, string documentCode);
    Task<List<EmailTemplateSetting>> GetByCompanyProfileIdAsync(string companyProfileId);
}
