/*
 * Each job row carries counts (CountFile, SuccessQty, FailQty), the status as both id and name,
 * error text, and its creator and creation time.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One import job as listed in the job grid.
public class JobTaskSummary
{
    public string EtaxNo { get; set; }
    public string JobOrderNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string TemplateNo { get; set; }
    public bool JobType { get; set; }
    public string DataFileName { get; set; }
    public int CountFile { get; set; }
    public int SuccessQty { get; set; }
    public int FailQty { get; set; }
    public int StatusId { get; set; }
    public string StatusName { get; set; }
    public string ErrorMessage { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    /// <summary>
    /// Nullable, unlike DateCreated, so a row can list a job with no completion time.
    /// </summary>
    public DateTime? DateCompleted { get; set; }
}
