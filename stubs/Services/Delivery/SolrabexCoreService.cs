// Stands in for the Solrabex core service client: marketplace integration settings found by a platform setting and edited per detail, kept in SolrabexCoreState.
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Delivery.Domain.Interfaces.SolrabexCore;
using valdaRia.Stubs.Services.Delivery;

namespace valdaRia.Delivery.Application.Services;

public class SolrabexCoreService : ISolrabexCoreService
{
    private readonly SolrabexCoreState state;

    public SolrabexCoreService() : this(SolrabexCoreState.Instance)
    {
    }

    public SolrabexCoreService(SolrabexCoreState state)
    {
        this.state = state ?? SolrabexCoreState.Instance;
    }

    public Task<List<IntegrationSettingViewModel>> GetIntegrationSettingsByPlatformSetting(string servicePartnerId, string settingKey, string settingValue, string productCode)
    {
        return Task.FromResult(state.Find(servicePartnerId, settingKey, settingValue, productCode));
    }

    public Task EditIntegrationDetailSetting(string userId, IntegrationDetailSettingDto detailSetting)
    {
        state.EditDetail(userId, detailSetting);
        return Task.CompletedTask;
    }
}
