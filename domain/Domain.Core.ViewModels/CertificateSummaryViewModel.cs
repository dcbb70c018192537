namespace valdaRia.Domain.Core.ViewModels;

// The signing certificate shown with a company profile.
public class CertificateSummaryViewModel
{
    public string Serial { get; set; }
    public string CompanyName { get; set; }
    public DateTime? IssuedDate { get; set; }
    public DateTime? ExpireDate { get; set; }
    public string IssueBy { get; set; }
    public string Email { get; set; }
}
