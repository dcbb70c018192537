/*
 * The saved email template's id, name and flags, with its Version after the update.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class UpdateEmailTemplateResponseViewModel
{
    public string TemplateId { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int Version { get; set; }
}
