namespace valdaRia.Core.Domain.Models;

// Row of the transaction summary query: documents of one type within one date part (day, month
// or year, as text).
public class TransactionSummaryItem
{
    public string DocumentType { get; set; }
    public string DatePartValue { get; set; }
    public int Count { get; set; }
}
