/*
 * Issues, checks and deactivates per-company API keys through the repository, which only ever
 * receives a SHA-256 hash of a key. Generation first enforces a limit of three keys per company,
 * then creates a random key, hashes it, saves the record and returns the plain key to the caller.
 * Validation and lookup hash the presented key the same way and pass the hash to the repository,
 * so all three paths depend on HashApiKey staying unchanged. Failures come back as a
 * ResponseMessage carrying an error code, not as exceptions.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static valdaRia.Domain.Core.ViewModels.ResponseMessage;

namespace valdaRia.Core.Application.Services;

public class ApiKeyService : IApiKeyService
{
    private readonly IApiKeyRepository apiKeyRepository;

    public ApiKeyService(IApiKeyRepository apiKeyRepository)
    {
        this.apiKeyRepository = apiKeyRepository;
    }

    public async Task<ResponseMessage> GenerateApiKeyAsync(string companyCode, string tokenName, string createdBy)
    {
        var apiKeyCount = await this.apiKeyRepository.IsApiKeyCountByCompanyCode(companyCode);
        // Whatever count the repository returns, a value of 3 or more stops generation before any
        // key is created.
        if (apiKeyCount >= 3)
        {
            return new ResponseMessage(new ResponseErrorMessage(HttpStatusCode.GenerateTokenLimit, HttpStatusCode.GenerateTokenLimit.GetDescription()));
        }
        // A version 7 GUID in "N" format gives 32 hex digits with no hyphens; this string is the
        // key the caller receives.
        var apiKey = Guid.CreateVersion7().ToString("N");
        var hashedKey = HashApiKey(apiKey);
        var newApiKey = new ApiKey
        {
            CompanyCode = companyCode,
            TokenName = tokenName,
            HashedKey = hashedKey,
            DateCreated = DateTime.UtcNow,
            CreatedBy = createdBy,
            IsActive = true
        };
        var createNewTokenResult = await this.apiKeyRepository.CreateApiKey(newApiKey);
        // A zero result from CreateApiKey is reported with the same GenerateTokenLimit code as the
        // count check.
        if (createNewTokenResult == 0)
        {
            return new ResponseMessage(new ResponseErrorMessage(HttpStatusCode.GenerateTokenLimit, HttpStatusCode.GenerateTokenLimit.GetDescription()));
        }
        // The plain key leaves here only in the response; the saved record carries just its hash.
        return new ResponseMessage(apiKey);
    }

    public async Task<ResponseMessage> ValidateApiKeyAsync(string apiKey)
    {
        // The hash must be computed exactly as at generation for the stored value to match;
        // changing the hashing would make every existing key fail.
        var hashedKey = HashApiKey(apiKey);
        var isExists = await this.apiKeyRepository.IsApiKeyExistsAsync(hashedKey);
        if (!isExists)
        {
            return new ResponseMessage(new ResponseErrorMessage(HttpStatusCode.ApiKeyInvalid, HttpStatusCode.ApiKeyInvalid.GetDescription()));
        }
        return new ResponseMessage(isExists);
    }
    public async Task<ApiKey> GetApiKeyByTokenAsync(string token)
    {
        var hashedKey = HashApiKey(token);
        return await this.apiKeyRepository.GetApiKeyByTokenAsync(hashedKey);
    }
    /// <summary>
    /// Unsalted SHA-256 of the UTF-8 bytes, Base64 encoded, so equal keys always give equal
    /// 44-character strings and can be looked up by hash.
    /// </summary>
    private string HashApiKey(string apiKey)
    {
        using (var sha256 = SHA256.Create())
        {
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(apiKey));
            return Convert.ToBase64String(bytes);
        }
    }

    public async Task<ResponseMessage> GetAllActiveApiKeys(string companyCode)
    {
        var apiKeys = await this.apiKeyRepository.GetAllActiveKeyByCompanyCode(companyCode);
        // A null result and an empty list both return ApiKeyInvalid rather than an empty list.
        if (apiKeys is null || apiKeys.Count < 1)
        {
            return new ResponseMessage(new ResponseErrorMessage(HttpStatusCode.ApiKeyInvalid, HttpStatusCode.ApiKeyInvalid.GetDescription()));
        }
        return new ResponseMessage(apiKeys);
    }
    public async Task<ResponseMessage> InActiveApiKey(int apiKeyId)
    {
        var result = await this.apiKeyRepository.InActiveApiKey(apiKeyId);
        // Zero from the repository is treated as failure; any other value is passed back to the
        // caller.
        if (result == 0)
        {
            return new ResponseMessage(new ResponseErrorMessage(HttpStatusCode.InActiveApiKeyFail, HttpStatusCode.InActiveApiKeyFail.GetDescription()));
        }
        return new ResponseMessage(result);
    }
}
