namespace valdaRia.Domain.Core.ViewModels;

// A failed mail delivery reported to the company.
public class EmailDeliveryReportViewModel
{
    public string DocumentNo { get; set; }
    public string BuyerName { get; set; }
    public string EmailAddress { get; set; }
    public DateTime DateSent { get; set; }
    public string Message { get; set; }
}
