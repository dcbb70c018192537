/*
 * Contract that reads integration cron settings for an hour and gets an access token from client
 * credentials.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFlowAccountIntegrationService
{
    Task<List<FlowAccountIntegrationSetting>> GetCronSettingFromCore(int hour);
    Task<FlowAccountAuthResponseModel> GetAccessToken(string clientId, string clientSecret);
}
