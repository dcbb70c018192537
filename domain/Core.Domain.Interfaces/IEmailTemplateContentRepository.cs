namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateContentRepository : IRepository<EmailTemplateContent>
{
    Task<EmailTemplateContent> GetByDisplayTemplateIdAndLanguageCodeAsync(int displayTemplateId, string languageCode, bool isActiveOnly);
}
