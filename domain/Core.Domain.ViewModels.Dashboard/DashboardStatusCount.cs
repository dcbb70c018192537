namespace valdaRia.Core.Domain.ViewModels.Dashboard;

// One row of a dashboard count query: how many documents have the status.
public class DashboardStatusCount
{
    public int StatusId { get; set; }
    public int Count { get; set; }
}
