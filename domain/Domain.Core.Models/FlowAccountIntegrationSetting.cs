namespace valdaRia.Domain.Core.Models;

// A FlowAccount link of a client, as returned by the Gofive Core cron-setting endpoint.
public class FlowAccountIntegrationSetting
{
    public int RefClientId { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public int? CronHour { get; set; }
    public bool IsActive { get; set; }
}
