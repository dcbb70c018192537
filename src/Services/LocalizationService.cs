using Newtonsoft.Json;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// Text resources shipped with the application. The Thai texts are the JSON object (key -> text)
/// in "Localization/th.json" under the application base folder, read once per process.
/// </summary>
public class LocalizationService : ILocalizationService
{
    public const string ThaiFileRelativePath = "Localization/th.json";

    private static readonly Lazy<Dictionary<string, string>> Thai = new Lazy<Dictionary<string, string>>(() => Load(ThaiFileRelativePath));

    public LocalizationModel GetLocalization()
    {
        // A copy, so a caller cannot change the shared texts.
        return new LocalizationModel
        {
            Thai = new Dictionary<string, string>(Thai.Value, StringComparer.OrdinalIgnoreCase)
        };
    }

    private static Dictionary<string, string> Load(string relativePath)
    {
        var path = Path.Combine(AppContext.BaseDirectory, relativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException($"Localization file not found: {path}", path);

        var texts = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
        return new Dictionary<string, string>(texts ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }
}
