/*
 * Dashboard counts of documents in each RD state: success, failed, pending and scheduled.
 */
namespace valdaRia.Core.Domain.ViewModels.Dashboard;

public class DashboardRdStatusCountDto
{
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Pending { get; set; }
    public int Scheduled { get; set; }
}
