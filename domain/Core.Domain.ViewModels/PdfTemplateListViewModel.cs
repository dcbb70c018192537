/*
 * One row of a PDF template list, with its active and default flags.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class PdfTemplateListViewModel
{
    public string TemplateId { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
}
