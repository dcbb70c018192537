namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

// Event metadata shown on the timeline: the stored JobTaskDetailHistory.MetaData JSON
// (MetadataHistoryRequestDto shape) plus the main document columns. Code/Title/Description are
// filled from RD reject messages (RdRejectParser).
public class MetadataHistoryDto
{
    public string MainDocumentNo { get; set; }
    public string MainTemplateToken { get; set; }
    public int? StatusId { get; set; }
    public string DocType { get; set; }
    public MetaDataDocumentHistoryDto Document { get; set; }
    public string Email { get; set; }
    public string Tel { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
}
