/*
 * PDF template management. It lists, fetches, creates and updates custom templates by string id.
 * It also reads and updates the template settings of a company profile through request and
 * response view models.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IPdfTemplateService
{
    Task<List<PdfTemplateListViewModel>> GetAllPdfTemplatesAsync();
    Task<CustomPdfTemplateViewModel> GetPdfTemplateByIdAsync(string templateId);
    Task<CustomPdfTemplateViewModel> CreatePdfTemplateAsync(CreatePdfTemplateViewModel createModel);
    Task<UpdatePdfTemplateResponseViewModel> UpdatePdfTemplateAsync(string templateId, UpdatePdfTemplateViewModel updateModel);
    Task<PdfTemplateSettingsResponseViewModel> GetPdfTemplateSettingsAsync(string companyProfileId);
    Task<PdfTemplateSettingsUpdateResponseViewModel> UpdatePdfTemplateSettingsAsync(string companyProfileId, PdfTemplateSettingsRequestViewModel request);
}
