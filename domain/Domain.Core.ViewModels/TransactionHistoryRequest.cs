namespace valdaRia.Domain.Core.ViewModels;

// A billing period: RoundDay 1 is the calendar month, otherwise RoundDay of the previous month
// to the day before RoundDay of Month.
public class TransactionHistoryRequest
{
    public int Year { get; set; }
    public int Month { get; set; }
    public int RoundDay { get; set; } = 1;
}
