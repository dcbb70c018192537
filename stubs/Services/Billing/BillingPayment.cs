// Stand-in: one payment attempt recorded by the Client Portal billing stand-in (BillingState).
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Stubs.Services.Billing;

public class BillingPayment
{
    public int ClientId { get; set; }
    public int FromProduct { get; set; }
    public List<CoinPaymentClientPortalItem> Items { get; set; } = new();
    public string Remark { get; set; }
    public decimal Total { get; set; }
    public bool Accepted { get; set; }
    public string RefusalReason { get; set; }
    public decimal BalanceAfter { get; set; }
    public DateTimeOffset Time { get; set; }
}
