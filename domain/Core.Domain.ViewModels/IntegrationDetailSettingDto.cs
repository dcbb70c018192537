namespace valdaRia.Core.Domain.ViewModels;

// One shop/seller of an integration. JsonPlatformSetting is the stored JSON of PlatFormSetting;
// CreatedBy is the user the setting is saved under.
public class IntegrationDetailSettingDto
{
    public int IntegrationDetailSettingId { get; set; }
    public int IntegrationSettingId { get; set; }
    public string JsonPlatformSetting { get; set; }
    public IntegrationPlatformSettingDto PlatFormSetting { get; set; }
    public string CreatedBy { get; set; }
}
