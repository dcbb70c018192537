namespace valdaRia.Core.Domain.ViewModels.JobTaskDetailHistory;

// A timeline entry to store (mapped to JobTaskDetailHistory; Data is stored as MetaData JSON).
public class JobTaskDetailHistoryRequestDto
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public EventHistoryType EventId { get; set; }
    public UserHistoryType UserType { get; set; }
    public UserHistoryType CreatedUserType => UserType;
    public string Description { get; set; }
    public MetadataHistoryRequestDto Data { get; set; }
    public UserHistoryDto CreatedBy { get; set; }
}
