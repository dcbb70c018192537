namespace valdaRia.Core.Domain.Models;

// Result of the job summary query for one period.
public class JobSummaryResult
{
    public int TotalAmount { get; set; }
    public int TotalByTime { get; set; }
    public int TotalWaiting { get; set; }
    public int TotalPositive { get; set; }
    public int TotalNegative { get; set; }
}
