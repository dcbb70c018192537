namespace valdaRia.Core.Domain.ViewModels;

// LanguageId 0 = TH, 1 = EN. RawContent is MJML.
public class EmailTemplateContentViewModel
{
    public int LanguageId { get; set; }
    public string RawContent { get; set; }
}
