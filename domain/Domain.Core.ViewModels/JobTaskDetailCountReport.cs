namespace valdaRia.Domain.Core.ViewModels;

// Document counts of one product and day: all documents and how many ended in each state.
public class JobTaskDetailCountReport
{
    public DateTime DateCycle { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string TemplateNo { get; set; }
    public int TotalCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public int WaitingCount { get; set; }
    public int CancelCount { get; set; }
}
