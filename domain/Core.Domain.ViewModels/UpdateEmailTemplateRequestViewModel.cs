/*
 * Changes an email template named by TemplateId; Contents starts as an empty list, so it is not
 * null when none are sent.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class UpdateEmailTemplateRequestViewModel
{
    public string TemplateId { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public List<EmailTemplateContentViewModel> Contents { get; set; } = new List<EmailTemplateContentViewModel>();
}
