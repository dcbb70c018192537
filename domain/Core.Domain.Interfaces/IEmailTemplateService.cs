/*
 * Contract for custom e-mail templates. It lists them, reads details by template id, creates and
 * updates them, reads and updates a company profile's template settings, and counts templates by
 * client id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailTemplateService
{
    Task<List<CustomEmailTemplateViewModel>> GetAllEmailTemplatesAsync();
    Task<EmailTemplateDetailResponseViewModel> GetEmailTemplateDetailByTemplateIdAsync(string templateId);
    Task<CreateEmailTemplateResponseViewModel> CreateEmailTemplateAsync(CreateEmailTemplateRequestViewModel request);
    Task<UpdateEmailTemplateResponseViewModel> UpdateEmailTemplateAsync(UpdateEmailTemplateRequestViewModel request);
    Task<EmailTemplateSettingsResponseViewModel> GetEmailTemplateSettingsAsync(string companyProfileId);
    Task<EmailTemplateSettingsUpdateResponseViewModel> UpdateEmailTemplateSettingsAsync(string companyProfileId, EmailTemplateSettingsRequestViewModel request);
    Task<EmailTemplateCountResponseViewModel> GetEmailTemplateCountByClientIdAsync(string clientId);
}
