using System.Collections.Generic;
using System.Threading.Tasks;
using IdentityServer.Client.Models;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// Identity operations behind one contract. OpenApi clients and their secrets are looked up by
/// userId, though creation also takes companyCode. Secrets come back as a list, so one client can
/// hold several. Methods without the Async suffix still return tasks.
/// </summary>
public interface IIdentityServerService
{
    /// <summary>
    /// Create OpenApi Client
    /// </summary>
    Task<ResponseClientViewModel> CreateOpenApiClientAsync(string companyCode, string userId);

    /// <summary>
    /// Add/Update OpenApi Client secret
    /// </summary>
    Task AddOpenApiClientSecretAsync(string userId, string secretValue);

    /// <summary>
    /// Get OpenApi Client secrets
    /// </summary>
    Task<List<ClientSecretModel>> GetOpenApiClientSecrets(string userId);

    /// <summary>
    /// Get OpenApi Client
    /// </summary>
    Task<ResponseClientViewModel> GetOpenApiClient(string userId);

    /// <summary>
    /// Get User by email
    /// </summary>
    Task<UserViewModel> GetUserByEmail(string email);

    /// <summary>
    /// Create new User
    /// </summary>
    Task<UserViewModel> CreateNewUser(RegisterUserViewModel user);
}
