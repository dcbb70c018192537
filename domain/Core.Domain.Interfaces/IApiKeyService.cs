/*
 * Contract for issuing, validating, listing and deactivating a company's API keys; most results
 * come back wrapped in a ResponseMessage.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IApiKeyService
{
    Task<ResponseMessage> GenerateApiKeyAsync(string companyCode, string tokenName, string createdBy);
    Task<ResponseMessage> ValidateApiKeyAsync(string apiKey);
    Task<ApiKey> GetApiKeyByTokenAsync(string token);
    Task<ResponseMessage> GetAllActiveApiKeys(string companyCode);
    Task<ResponseMessage> InActiveApiKey(int apiKeyId);
}
