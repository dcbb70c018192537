// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
namespace IdentityServer.Client.Models;

public class ClientSecretModel
{
    public int Id { get; set; }

    public string ClientId { get; set; }

    public string Type { get; set; }

    public string Value { get; set; }

    public string Description { get; set; }

    public DateTime Created { get; set; }
}
