namespace valdaRia.Core.Domain.ViewModels;

// Message is set on failure; CompanyProfileId on success.
public class EmailTemplateSettingsUpdateResponseViewModel
{
    public string CompanyProfileId { get; set; }
    public string Message { get; set; }
}
