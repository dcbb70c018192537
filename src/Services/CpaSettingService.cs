using Microsoft.Extensions.Options;
using valdaRia.Core.Application.Settings;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Delivery.Domain.Models;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// The CPA (ebXML gateway) setting of a profile code from the "CpaSettings" section: the profile's
/// own endpoint when one is configured, else the shared GatewayEndpoint. Null when neither is set,
/// which makes the caller skip the gateway call. A trailing '/' is removed, since callers append
/// "/Traders/...".
/// </summary>
public class CpaSettingService : ICpaSettingService
{
    private readonly CpaSettings settings;

    public CpaSettingService(IOptions<CpaSettings> settings)
    {
        this.settings = settings.Value;
    }

    public Task<CpaSetting> GetCpaSettingForProfileCodeAsync(string profileCode)
    {
        string endpoint = null;
        if (!string.IsNullOrWhiteSpace(profileCode) && settings.ProfileGatewayEndpoints != null)
        {
            var match = settings.ProfileGatewayEndpoints.FirstOrDefault(p => string.Equals(p.Key, profileCode, StringComparison.OrdinalIgnoreCase));
            endpoint = match.Value;
        }

        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = settings.GatewayEndpoint;

        if (string.IsNullOrWhiteSpace(endpoint))
            return Task.FromResult<CpaSetting>(null);

        return Task.FromResult(new CpaSetting { GatewayEndpoint = endpoint.TrimEnd('/') });
    }
}
