namespace valdaRia.Core.Domain.ViewModels.Dashboard;

// Documents of one type in one month (1..12) of the requested year.
public class DashboardTransaction
{
    public string DocumentType { get; set; }
    public int Month { get; set; }
    public int Count { get; set; }
}
