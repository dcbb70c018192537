using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A profile pushed by the Revenue Department gateway; one row per ProfileCode.
public class RdProfile
{
    [Key]
    public int RdProfileId { get; set; }
    public string ProfileCode { get; set; }
    public string TaxId { get; set; }
    public string CompanyName { get; set; }
    public string Status { get; set; }
    public DateTime Timestamp { get; set; }
    public DateTime DateCreated { get; set; }
}
