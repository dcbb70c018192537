/*
 * Template text for one language; UpdatePdfTemplateViewModel carries a list of these.
 */
namespace valdaRia.Core.Domain.ViewModels;

// LanguageId 0 = Thai, 1 = English.
public class PdfTemplateContentViewModel
{
    public int LanguageId { get; set; }
    public string RawContent { get; set; }
}
