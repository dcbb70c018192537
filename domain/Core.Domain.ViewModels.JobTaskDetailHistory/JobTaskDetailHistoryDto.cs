namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

// One entry of a document's timeline. No is the 1-based rank, newest first.
public class JobTaskDetailHistoryDto
{
    public int No { get; set; }
    public DateTime DateCreated { get; set; }
    public UserHistoryDto User { get; set; }
    public EventHistoryDto Event { get; set; }
}
