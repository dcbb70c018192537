// Stands in for the Solrabex core service's store of marketplace integration settings (per service partner and product).
using Newtonsoft.Json;
using valdaRia.Core.Domain.ViewModels;

namespace valdaRia.Stubs.Services.Delivery;

/// <summary>
/// Integration settings kept in memory. Each detail's platform setting is held as its JSON text
/// (JsonPlatformSetting), the form the service stores and searches.
/// </summary>
public class SolrabexCoreState
{
    public static SolrabexCoreState Instance { get; } = new SolrabexCoreState();

    private readonly object gate = new object();
    private readonly List<StoredIntegrationSetting> settings = new List<StoredIntegrationSetting>();
    private readonly List<IntegrationDetailSettingEdit> edits = new List<IntegrationDetailSettingEdit>();
    private int nextSettingId = 1;
    private int nextDetailId = 1;

    /// <summary>
    /// Adds a setting under the service partner (e.g. "400041" Shopee, "400046" Lazada) and product
    /// code. Ids left at 0 are assigned; a detail without JsonPlatformSetting gets the JSON of its
    /// PlatFormSetting. Returns the stored copy.
    /// </summary>
    public IntegrationSettingViewModel AddIntegrationSetting(string servicePartnerId, string productCode, IntegrationSettingViewModel setting)
    {
        if (setting == null)
            throw new ArgumentNullException(nameof(setting));
        lock (gate)
        {
            var stored = new StoredIntegrationSetting
            {
                ServicePartnerId = servicePartnerId,
                ProductCode = productCode,
                Setting = Copy(setting)
            };
            if (stored.Setting.IntegrationSettingId == 0)
                stored.Setting.IntegrationSettingId = nextSettingId;
            nextSettingId = Math.Max(nextSettingId, stored.Setting.IntegrationSettingId) + 1;

            foreach (var detail in stored.Setting.IntegrationDetailSettings)
            {
                if (detail.IntegrationDetailSettingId == 0)
                    detail.IntegrationDetailSettingId = nextDetailId;
                nextDetailId = Math.Max(nextDetailId, detail.IntegrationDetailSettingId) + 1;
                detail.IntegrationSettingId = stored.Setting.IntegrationSettingId;
                detail.JsonPlatformSetting = ToJson(detail);
                detail.PlatFormSetting = null;
            }

            settings.Add(stored);
            return WithPlatformSettings(stored.Setting, stored.Setting.IntegrationDetailSettings);
        }
    }

    /// <summary>
    /// Settings of the service partner and product (an empty product code matches every product)
    /// that have a detail whose platform setting JSON holds settingKey (case-insensitive) with the
    /// value settingValue. Each returned setting carries only its matching details, with
    /// PlatFormSetting read from the JSON.
    /// </summary>
    public List<IntegrationSettingViewModel> Find(string servicePartnerId, string settingKey, string settingValue, string productCode)
    {
        lock (gate)
        {
            var result = new List<IntegrationSettingViewModel>();
            foreach (var stored in settings)
            {
                if (!string.Equals(stored.ServicePartnerId, servicePartnerId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(stored.ProductCode)
                    && !string.Equals(stored.ProductCode, productCode, StringComparison.OrdinalIgnoreCase))
                    continue;

                var matching = stored.Setting.IntegrationDetailSettings
                    .Where(d => HasValue(d.JsonPlatformSetting, settingKey, settingValue))
                    .ToList();
                if (matching.Count > 0)
                    result.Add(WithPlatformSettings(stored.Setting, matching));
            }
            return result;
        }
    }

    /// <summary>
    /// Replaces the stored platform setting of the detail with the given id. Throws when no such
    /// detail is stored.
    /// </summary>
    public void EditDetail(string userId, IntegrationDetailSettingDto detailSetting)
    {
        if (detailSetting == null)
            throw new ArgumentNullException(nameof(detailSetting));
        lock (gate)
        {
            var stored = settings
                .SelectMany(s => s.Setting.IntegrationDetailSettings)
                .FirstOrDefault(d => d.IntegrationDetailSettingId == detailSetting.IntegrationDetailSettingId);
            if (stored == null)
                throw new InvalidOperationException($"Integration detail setting {detailSetting.IntegrationDetailSettingId} not found.");

            stored.JsonPlatformSetting = ToJson(detailSetting);
            edits.Add(new IntegrationDetailSettingEdit
            {
                UserId = userId,
                IntegrationDetailSettingId = stored.IntegrationDetailSettingId,
                JsonPlatformSetting = stored.JsonPlatformSetting,
                Date = DateTime.UtcNow
            });
        }
    }

    public List<IntegrationDetailSettingEdit> GetEdits()
    {
        lock (gate)
        {
            return edits.ToList();
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            settings.Clear();
            edits.Clear();
            nextSettingId = 1;
            nextDetailId = 1;
        }
    }

    private static bool HasValue(string json, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(json) || string.IsNullOrEmpty(key))
            return false;
        var token = Newtonsoft.Json.Linq.JObject.Parse(json).GetValue(key, StringComparison.OrdinalIgnoreCase);
        if (token is not Newtonsoft.Json.Linq.JValue jValue || jValue.Value == null)
            return false;
        var text = Convert.ToString(jValue.Value, System.Globalization.CultureInfo.InvariantCulture);
        return string.Equals(text, value, StringComparison.Ordinal);
    }

    private static string ToJson(IntegrationDetailSettingDto detail)
    {
        if (!string.IsNullOrWhiteSpace(detail.JsonPlatformSetting))
            return detail.JsonPlatformSetting;
        return detail.PlatFormSetting == null
            ? null
            : JsonConvert.SerializeObject(detail.PlatFormSetting, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    private static IntegrationSettingViewModel WithPlatformSettings(IntegrationSettingViewModel setting, IEnumerable<IntegrationDetailSettingDto> details)
    {
        return new IntegrationSettingViewModel
        {
            IntegrationSettingId = setting.IntegrationSettingId,
            CompanyCode = setting.CompanyCode,
            IntegrationDetailSettings = details.Select(d => new IntegrationDetailSettingDto
            {
                IntegrationDetailSettingId = d.IntegrationDetailSettingId,
                IntegrationSettingId = d.IntegrationSettingId,
                JsonPlatformSetting = d.JsonPlatformSetting,
                PlatFormSetting = string.IsNullOrWhiteSpace(d.JsonPlatformSetting)
                    ? null
                    : JsonConvert.DeserializeObject<IntegrationPlatformSettingDto>(d.JsonPlatformSetting),
                CreatedBy = d.CreatedBy
            }).ToList()
        };
    }

    private static IntegrationSettingViewModel Copy(IntegrationSettingViewModel setting)
    {
        return JsonConvert.DeserializeObject<IntegrationSettingViewModel>(JsonConvert.SerializeObject(setting));
    }

    private class StoredIntegrationSetting
    {
        public string ServicePartnerId { get; set; }
        public string ProductCode { get; set; }
        public IntegrationSettingViewModel Setting { get; set; }
    }
}

public class IntegrationDetailSettingEdit
{
    public string UserId { get; set; }
    public int IntegrationDetailSettingId { get; set; }
    public string JsonPlatformSetting { get; set; }
    public DateTime Date { get; set; }
}
