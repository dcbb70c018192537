/*
 * One trader registration: the company's tax id, name and branch under a profile code, whether it
 * was accepted, and two timestamps.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class TraderRegistrationViewModel
{
    public int TraderRegistrationId { get; set; }
    public string ProfileCode { get; set; }
    public string TaxId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyBranch { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsAccepted { get; set; }
    public DateTime DateCreated { get; set; }
}
