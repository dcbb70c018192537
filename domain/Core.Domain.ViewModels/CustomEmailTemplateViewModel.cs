namespace valdaRia.Core.Domain.ViewModels;

// TemplateId is the display id "ET" + three digits; ET001 is the built-in default.
public class CustomEmailTemplateViewModel
{
    public string TemplateId { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
}
