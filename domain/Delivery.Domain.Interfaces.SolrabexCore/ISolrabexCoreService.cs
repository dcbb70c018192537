/*
 * Finds the integration settings whose platform setting key has a given value, and saves one
 * detail setting under a user id.
 */
namespace valdaRia.Delivery.Domain.Interfaces.SolrabexCore;

public interface ISolrabexCoreService
{
    Task<List<IntegrationSettingViewModel>> GetIntegrationSettingsByPlatformSetting(string servicePartnerId, string settingKey, string settingValue, string productCode);
    Task EditIntegrationDetailSetting(string userId, IntegrationDetailSettingDto detailSetting);
}
