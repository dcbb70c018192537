/*
 * Changes a PDF template's name, active flag and per-language contents; unlike the email request,
 * it has no TemplateId.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class UpdatePdfTemplateViewModel
{
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public List<PdfTemplateContentViewModel> Contents { get; set; } = new List<PdfTemplateContentViewModel>();
}
