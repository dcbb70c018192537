// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
namespace IdentityServer.Client.Models;

public class UserViewModel
{
    public string UserId { get; set; }

    public string UserName { get; set; }

    public string Email { get; set; }

    public string PhoneNumber { get; set; }

    public string DisplayName { get; set; }
}
