// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
namespace IdentityServer.Client.Models;

public class ClientViewModel
{
    public string ClientId { get; set; }

    public string ClientName { get; set; }

    public int ClientType { get; set; }
}
