/*
 * Looks up the CpaSetting, with its gateway endpoint, for one profile code.
 */
namespace valdaRia.Delivery.Domain.Interfaces;

public interface ICpaSettingService
{
    Task<CpaSetting> GetCpaSettingForProfileCodeAsync(string profileCode);
}
