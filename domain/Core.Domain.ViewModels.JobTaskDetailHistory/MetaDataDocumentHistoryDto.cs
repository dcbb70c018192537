namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

// The referenced document of an adjustment or reversal event.
public class MetaDataDocumentHistoryDto
{
    public string DocType { get; set; }
    public string ETaxNo { get; set; }
    public string DocumentNo { get; set; }
    public DateTime DateDocument { get; set; }
}
