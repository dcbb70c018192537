namespace valdaRia.Domain.Core.ViewModels;

// Job counts of a period. Percentage is the share of positive jobs (0 when there are none).
public class JobSummaryReportModel
{
    public int TotalAmount { get; set; }
    public int TotalByTime { get; set; }
    public double Percentage { get; set; }
    public List<JobSummaryAmountReportModel> Amounts { get; set; } = new();
}
