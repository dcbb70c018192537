using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A trader registration pushed by the Revenue Department gateway; one row per ProfileCode.
public class TraderRegistration
{
    [Key]
    public int TraderRegistrationId { get; set; }
    public string ProfileCode { get; set; }
    public string TaxId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyBranch { get; set; }
    public DateTime Timestamp { get; set; }
    // Set when the matching RD profile arrives.
    public bool IsAccepted { get; set; }
    public DateTime DateCreated { get; set; }
}
