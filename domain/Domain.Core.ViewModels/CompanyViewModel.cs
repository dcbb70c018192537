/*
 * Flat read model with no behaviour. It carries identity, client references, auto-send switches,
 * day settings, subdomain, feature set and status for each company.
 */
namespace valdaRia.Domain.Core.ViewModels;

// A company as listed to administrators (mapped from Company by name).
public class CompanyViewModel
{
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string CompanySymbol { get; set; }
    public string TaxId { get; set; }
    /// <summary>
    /// Non-nullable, so an unset value reads as Guid.Empty.
    /// </summary>
    public Guid GuId { get; set; }
    /// <summary>
    /// Nullable, so a company without a referenced client carries null.
    /// </summary>
    public int? RefClientId { get; set; }
    public string CustomerCode { get; set; }
    public bool JobType { get; set; }
    public string EmailAlert { get; set; }
    public bool IsAutoSendMail { get; set; }
    public bool IsAutoSendSms { get; set; }
    public bool IsAutoSendRd { get; set; }
    public bool IsDocOne { get; set; }
    public int DayOfRecordDisplay { get; set; }
    public int DayOfKeepFile { get; set; }
    public string SubDomain { get; set; }
    public EnabledFeatures EnabledFeatures { get; set; }
    public bool IsOnboardingCompleted { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
}
