/*
 * Dashboard counts of successful and failed deliveries.
 */
namespace valdaRia.Core.Domain.ViewModels.Dashboard;

public class DashboardDeliveryStatusCountDto
{
    public int Success { get; set; }
    public int Failed { get; set; }
}
