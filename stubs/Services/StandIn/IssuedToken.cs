// Stand-in web server for the outside servers: a token one of the stand-in sign-in endpoints issued.
namespace valdaRia.Stubs.Services.StandIn;

public class IssuedToken
{
    /// <summary>"MicrosoftLogin", "FlowAccount" or "Password".</summary>
    public string Issuer { get; set; }
    public string AccessToken { get; set; }
    public string GrantType { get; set; }
    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string Username { get; set; }
    public string Scope { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
