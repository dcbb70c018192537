/*
 * Repository contract that finds one template content by company, display template id and
 * language, optionally limited to active rows.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateContentRepository : IRepository<EmailTemplateContent>
{
    Task<EmailTemplateContent> GetByDisplayTemplateIdAndLanguageCodeAsync(string companyCode, int displayTemplateId, string languageCode, bool isActiveOnly);
}
