namespace valdaRia.Domain.Core.ViewModels;

// How many jobs (or documents) are at one status.
public class JobTaskStatusSummary
{
    public int StatusId { get; set; }
    public int Count { get; set; }
}
