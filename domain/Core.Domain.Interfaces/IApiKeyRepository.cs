namespace valdaRia.Core.Domain.Interfaces;

public interface IApiKeyRepository : IRepository<ApiKey>
{
    // Number of active keys of the company.
    Task<int> IsApiKeyCountByCompanyCode(string companyCode);
    // Stores the key; returns the number of rows written.
    Task<int> CreateApiKey(ApiKey apiKey);
    Task<bool> IsApiKeyExistsAsync(string hashedKey);
    Task<ApiKey> GetApiKeyByTokenAsync(string hashedKey);
    Task<List<ApiKey>> GetAllActiveKeyByCompanyCode(string companyCode);
    // Sets IsActive to false; returns the number of rows written.
    Task<int> InActiveApiKey(int apiKeyId);
}
