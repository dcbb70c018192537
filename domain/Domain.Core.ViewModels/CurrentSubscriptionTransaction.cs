namespace valdaRia.Domain.Core.ViewModels;

// The document allowance of a subscription and its coin prices.
public class CurrentSubscriptionTransaction
{
    public int TransactionLimit { get; set; }
    public decimal CoinPerSms { get; set; }
    public decimal CoinPerTrans { get; set; }
}
