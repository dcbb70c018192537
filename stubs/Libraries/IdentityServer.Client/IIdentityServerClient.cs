// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
using IdentityServer.Client.Models;

namespace IdentityServer.Client;

public interface IIdentityServerClient
{
    /// <summary>The client with this id, or null.</summary>
    Task<ResponseClientViewModel> GetClient(string clientId);

    Task<ResponseClientViewModel> AddClient(ClientViewModel client);

    Task AddClientSecret(SaveClientSecretModel secret, string clientId);

    Task<List<ClientSecretModel>> GetClientSecrets(string clientId);

    Task CreateUser(RegisterUserViewModel user);

    /// <summary>The user whose id, email or user name is <paramref name="userIdOrEmail"/>, or null.</summary>
    Task<UserViewModel> GetUserDetail(string userIdOrEmail);

    Task ChangePassword(string userId, string newPassword);
}
