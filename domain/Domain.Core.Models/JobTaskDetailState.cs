using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A processing step status of a document (XML, PDF, email, SMS, RD) recorded by manual jobs.
public class JobTaskDetailState
{
    [Key]
    public long JobTaskDetailStateId { get; set; }
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string StateType { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime DateCreated { get; set; }
}
