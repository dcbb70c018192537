// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
namespace IdentityServer.Client.Models;

public class SaveClientSecretModel
{
    public string ClientId { get; set; }

    public string Type { get; set; }

    public string Value { get; set; }

    public string Description { get; set; }

    public int Hash { get; set; }
}
