namespace valdaRia.Domain.Core.Models;

// A LINE integration of a client, as returned by the Gofive Core line/tenant endpoint.
public class LineIntegrationSetting
{
    public string PlatformId { get; set; }
    public string ModuleId { get; set; }
    public int RefClientId { get; set; }
}
