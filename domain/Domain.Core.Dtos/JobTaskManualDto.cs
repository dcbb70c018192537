/*
 * Holds a hand-entered job with its documents. JobTaskDetails starts empty, and each entry carries
 * its own step states.
 */
namespace valdaRia.Domain.Core.Dtos;

// A job recorded by hand (mapped onto JobTask), with its documents.
public class JobTaskManualDto
{
    public string EtaxNo { get; set; }
    public string JobOrderNo { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public bool JobType { get; set; }
    public int CountFile { get; set; }
    /// <summary>
    /// Holds a JobStatus id, the same scale used by StatusId on each document in JobTaskDetails.
    /// </summary>
    public int StatusId { get; set; }
    public int SuccessQty { get; set; }
    public int FailQty { get; set; }
    public int WorkingFlag { get; set; }
    public DateTime? DateCycle { get; set; }
    public string DataFileName { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateCompleted { get; set; }
    public List<JobTaskDetailManualDto> JobTaskDetails { get; set; } = new();
}
