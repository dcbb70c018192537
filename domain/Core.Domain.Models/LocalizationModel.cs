namespace valdaRia.Core.Domain.Models;

// Text resources by language: key -> localized text.
public class LocalizationModel
{
    public Dictionary<string, string> Thai { get; set; }
}
