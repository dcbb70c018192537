/*
 * Request to create a custom email template with its name, flags and per-language contents;
 * Contents starts empty.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class CreateEmailTemplateRequestViewModel
{
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public List<EmailTemplateContentViewModel> Contents { get; set; } = new List<EmailTemplateContentViewModel>();
}
