namespace valdaRia.Domain.Core.ViewModels;

// The signed-in tenant's company with its onboarding progress. HomeSteps holds the steps done:
// 1 profile, 2 certificate, 3 any document, 4 any document sent to RD.
public class CurrentViewModel
{
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string TaxId { get; set; }
    public Guid GuId { get; set; }
    public int? RefClientId { get; set; }
    public string SubDomain { get; set; }
    public string HashKey { get; set; }
    public EnabledFeatures EnabledFeatures { get; set; }
    public bool IsOnboardingCompleted { get; set; }
    public bool IsActive { get; set; }
    public List<int> HomeSteps { get; set; } = new();
}
