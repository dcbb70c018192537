namespace valdaRia.Domain.Core.ViewModels;

// One item of a Client Portal coin payment: the plan's item code and the coin amount.
public class CoinPaymentClientPortalItem
{
    public string ItemCode { get; set; }
    public decimal Amount { get; set; }
}
