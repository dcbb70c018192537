namespace valdaRia.Domain.Core.ViewModels;

// Counts the transactions of a Client Portal client in a date range.
public class TransactionReportRequestModel
{
    public int ClientId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
