namespace valdaRia.Core.Application.Settings;

// Bound from the "CpaSettings" section: the ebXML gateway (CPA) endpoint used to push trader
// registration statuses, with optional per-profile-code endpoints that take precedence.
public class CpaSettings
{
    public string GatewayEndpoint { get; set; }
    public Dictionary<string, string> ProfileGatewayEndpoints { get; set; } = new Dictionary<string, string>();
}
