namespace valdaRia.Core.Domain.ViewModels;

// A marketplace integration setting of a company, from the Solrabex core service.
public class IntegrationSettingViewModel
{
    public int IntegrationSettingId { get; set; }
    public string CompanyCode { get; set; }
    public List<IntegrationDetailSettingDto> IntegrationDetailSettings { get; set; } = new List<IntegrationDetailSettingDto>();
}
