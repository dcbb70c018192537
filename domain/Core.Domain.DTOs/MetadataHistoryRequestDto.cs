namespace valdaRia.Core.Domain.DTOs;

// Metadata of a timeline entry, stored as JSON in JobTaskDetailHistory.MetaData.
public class MetadataHistoryRequestDto
{
    public string DocType { get; set; }
    public MetaDataDocumentHistoryDto Document { get; set; }
    public string Email { get; set; }
    public string Tel { get; set; }
}
