// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
using System.Security.Cryptography;
using IdentityServer.Client.Models;

namespace IdentityServer.Client;

/// <summary>
/// Sign-in service stand-in: keeps users (with a salted password hash), clients and client secrets in
/// memory for the life of the instance. Register it as a singleton. Thread-safe.
/// </summary>
public class InMemoryIdentityServerClient : IIdentityServerClient
{
    private readonly object sync = new();
    private readonly List<UserRecord> users = new();
    private readonly Dictionary<string, ResponseClientViewModel> clients = new(StringComparer.Ordinal);
    private readonly List<ClientSecretModel> secrets = new();
    private int lastSecretId;

    public Task<ResponseClientViewModel> GetClient(string clientId)
    {
        lock (sync)
        {
            return Task.FromResult(clientId != null && clients.TryGetValue(clientId, out var client) ? Copy(client) : null);
        }
    }

    public Task<ResponseClientViewModel> AddClient(ClientViewModel client)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(client.ClientId, nameof(client.ClientId));

        lock (sync)
        {
            if (clients.ContainsKey(client.ClientId))
            {
                throw new InvalidOperationException($"Client '{client.ClientId}' already exists.");
            }

            var stored = new ResponseClientViewModel
            {
                ClientId = client.ClientId,
                ClientName = client.ClientName,
                ClientType = client.ClientType,
            };
            clients.Add(stored.ClientId, stored);
            return Task.FromResult(Copy(stored));
        }
    }

    public Task AddClientSecret(SaveClientSecretModel secret, string clientId)
    {
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentException.ThrowIfNullOrEmpty(secret.Value, nameof(secret.Value));

        lock (sync)
        {
            if (clientId == null || !clients.ContainsKey(clientId))
            {
                throw new KeyNotFoundException($"Client '{clientId}' does not exist.");
            }

            secrets.Add(new ClientSecretModel
            {
                Id = ++lastSecretId,
                ClientId = clientId,
                Type = secret.Type,
                Value = secret.Value,
                Description = secret.Description,
                Created = DateTime.UtcNow,
            });
        }

        return Task.CompletedTask;
    }

    public Task<List<ClientSecretModel>> GetClientSecrets(string clientId)
    {
        lock (sync)
        {
            return Task.FromResult(secrets.Where(s => s.ClientId == clientId).Select(Copy).ToList());
        }
    }

    public Task CreateUser(RegisterUserViewModel user)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentException.ThrowIfNullOrWhiteSpace(user.Email, nameof(user.Email));
        ArgumentException.ThrowIfNullOrEmpty(user.Password, nameof(user.Password));
        if (user.ConfirmPassword != null && user.ConfirmPassword != user.Password)
        {
            throw new ArgumentException("Password and confirmation differ.", nameof(user));
        }

        var userName = string.IsNullOrWhiteSpace(user.UserName) ? user.Email : user.UserName;

        lock (sync)
        {
            if (users.Any(u => string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"A user with email '{user.Email}' or user name '{userName}' already exists.");
            }

            var record = new UserRecord
            {
                UserId = Guid.NewGuid().ToString(),
                UserName = userName,
                Email = user.Email,
                PhoneNumber = user.PhoneNumber,
                DisplayName = user.DisplayName,
            };
            record.SetPassword(user.Password);
            users.Add(record);
        }

        return Task.CompletedTask;
    }

    public Task<UserViewModel> GetUserDetail(string userIdOrEmail)
    {
        lock (sync)
        {
            return Task.FromResult(Find(userIdOrEmail)?.ToViewModel());
        }
    }

    public Task ChangePassword(string userId, string newPassword)
    {
        ArgumentException.ThrowIfNullOrEmpty(newPassword);

        lock (sync)
        {
            var user = users.FirstOrDefault(u => u.UserId == userId)
                       ?? throw new KeyNotFoundException($"User '{userId}' does not exist.");
            user.SetPassword(newPassword);
        }

        return Task.CompletedTask;
    }

    /// <summary>True when the user (by id, email or user name) exists and has this password.</summary>
    public bool CheckPassword(string userIdOrEmail, string password)
    {
        lock (sync)
        {
            var user = Find(userIdOrEmail);
            return user != null && password != null && user.HasPassword(password);
        }
    }

    private UserRecord Find(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        return users.FirstOrDefault(u => u.UserId == key)
               ?? users.FirstOrDefault(u => string.Equals(u.Email, key, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(u.UserName, key, StringComparison.OrdinalIgnoreCase));
    }

    private static ResponseClientViewModel Copy(ResponseClientViewModel c) =>
        new() { ClientId = c.ClientId, ClientName = c.ClientName, ClientType = c.ClientType };

    private static ClientSecretModel Copy(ClientSecretModel s) =>
        new() { Id = s.Id, ClientId = s.ClientId, Type = s.Type, Value = s.Value, Description = s.Description, Created = s.Created };

    private sealed class UserRecord
    {
        private const int Iterations = 10_000;

        private byte[] salt;
        private byte[] passwordHash;

        public string UserId { get; init; }

        public string UserName { get; init; }

        public string Email { get; init; }

        public string PhoneNumber { get; init; }

        public string DisplayName { get; init; }

        public void SetPassword(string password)
        {
            salt = RandomNumberGenerator.GetBytes(16);
            passwordHash = Hash(password, salt);
        }

        public bool HasPassword(string password) =>
            passwordHash != null && CryptographicOperations.FixedTimeEquals(passwordHash, Hash(password, salt));

        public UserViewModel ToViewModel() => new()
        {
            UserId = UserId,
            UserName = UserName,
            Email = Email,
            PhoneNumber = PhoneNumber,
            DisplayName = DisplayName,
        };

        private static byte[] Hash(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
    }
}
