namespace valdaRia.Core.Domain.ViewModels.Dashboard;

// Headline figures of the V1 dashboard for a company and date range.
public class DashboardMetric
{
    public int TotalDocument { get; set; }
    public int TotalCustomer { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalAmount { get; set; }
}
