/*
 * A stored PDF template with its id, flags, version number and contents; Contents starts as an
 * empty list.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class CustomPdfTemplateViewModel
{
    public string TemplateId { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public int Version { get; set; }
    public List<PdfTemplateContentViewModel> Contents { get; set; } = new List<PdfTemplateContentViewModel>();
}
