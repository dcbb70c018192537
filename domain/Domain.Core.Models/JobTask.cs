using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One import job; its documents are JobTaskDetails with the same EtaxNo.
public class JobTask
{
    [Key]
    public string EtaxNo { get; set; }
    public string JobOrderNo { get; set; }
    public Guid? JobTaskRequestId { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    // true for a single-delivery job, false for a batch.
    public bool JobType { get; set; }
    public int CountFile { get; set; }
    public int StatusId { get; set; }
    public int SuccessQty { get; set; }
    public int FailQty { get; set; }
    // Workings flags of the product at import time.
    public int WorkingFlag { get; set; }
    public DateTime? DateCycle { get; set; }
    public string DataFileName { get; set; }
    public string ErrorMessage { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
    public DateTime? DateCompleted { get; set; }
    public DateTime? DateRegenerate { get; set; }

    public ICollection<JobTaskDetail> JobTaskDetails { get; set; } = new List<JobTaskDetail>();
}
