/*
 * A company's running number settings: read them, create or update them from a request, and check
 * prefix use. Here IsPrefixInUseAsync takes the company code last.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRunningNumberSettingService
{
    Task<ResponseMessage> CreateOrUpdateRunningNumberSettings(RunningNumberSettingRequestModel payload);
    Task<ResponseMessage> GetRunningNumberSettings(string companyCode);
    Task<bool> IsPrefixInUseAsync(string prefix, string documentCode, string companyCode);
}
