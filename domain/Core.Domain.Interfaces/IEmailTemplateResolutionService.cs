/*
 * Contract that chooses the template content for a company profile and document code, by language
 * code or by language id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateResolutionService
{
    Task<EmailTemplateContent> ResolveTemplateAsync(string companyProfileId, string documentCode, string languageCode);
    Task<EmailTemplateContent> ResolveTemplateAsync(string companyProfileId, string documentCode, int languageId);
}
