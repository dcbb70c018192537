/*
 * Holds the gateway endpoint that ICpaSettingService returns for a profile code.
 */
namespace valdaRia.Delivery.Domain.Models;

public class CpaSetting
{
    public string GatewayEndpoint { get; set; }
}
