namespace valdaRia.Domain.Core.ViewModels;

// A custom sender domain for a company's profile mails.
public class CreateCustomEmailModel
{
    public int CompanyProfileId { get; set; }
    public string CustomDomain { get; set; }
    public string CustomSenderName { get; set; }
    public string CustomName { get; set; }
    public string ReplyEmail { get; set; }
}
