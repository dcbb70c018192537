namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

// SMS or email delivery counts of the V2 dashboard.
public class DashboardCountDto
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Queuing { get; set; }
    public int Error { get; set; }
    public int Cancel { get; set; }
}
