namespace valdaRia.Domain.Core.ViewModels;

// ItemCode 1: Amount is coins for documents over the limit; ItemCode 2: Amount is an SMS count.
public class CoinPaymentItem
{
    public int ItemCode { get; set; }
    public decimal Amount { get; set; }
}
