namespace valdaRia.Domain.Core.Dtos;

// A step status of a manual document (mapped onto JobTaskDetailState).
public class JobTaskDetailStateManualDto
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string StateType { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime DateCreated { get; set; }
}
