/*
 * Repository contract for a company's e-mail templates. It lists them, reads one by display
 * template id, reads one tracked for an update, and counts them.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateRepository : IRepository<EmailTemplate>
{
    // Templates with their contents.
    Task<List<EmailTemplate>> GetByCompanyCodeAsync(string companyCode);
    Task<EmailTemplate> GetByDisplayTemplateIdAndCompanyCodeAsync(int displayTemplateId, string companyCode);
    // Tracked, with contents, for an update.
    Task<EmailTemplate> GetByDisplayTemplateIdAndCompanyCodeForUpdateAsync(int displayTemplateId, string companyCode);
    Task<EmailTemplateCount> GetTemplateCountByCompanyCodeAsync(string companyCode);
}
