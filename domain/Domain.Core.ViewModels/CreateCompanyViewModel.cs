namespace valdaRia.Domain.Core.ViewModels;

// A new tenant sent by the Client Portal.
public class CreateCompanyViewModel
{
    public string CompanyName { get; set; }
    public string TaxId { get; set; }
    public int? RefClientId { get; set; }
    public string CustomerCode { get; set; }
    public string EmailAlert { get; set; }
    // The environment that created the company; stored as Company.CreatedByEnv.
    public string Environment { get; set; }
    public CreateCompanyAddressViewModel Address { get; set; }
}
