namespace valdaRia.Domain.Core.ViewModels;

// Type 1 waiting; 2/3 positive/negative for month and year summaries, 4/5 for the others.
public class JobSummaryAmountReportModel
{
    public int Type { get; set; }
    public int Value { get; set; }
}
