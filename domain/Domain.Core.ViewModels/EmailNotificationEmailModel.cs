namespace valdaRia.Domain.Core.ViewModels;

// Template data of the "Failed Document Delivery Status" mail.
public class EmailNotificationEmailModel
{
    public EmailNotificationCompanyModel Company { get; set; } = new();
    public string Url { get; set; }
    public List<EmailReportItemModel> EmailReportItems { get; set; } = new();
}
