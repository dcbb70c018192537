// Stands in for the Client Portal's billing records (subscriptions, customer codes, Gofive credit balances, payments).
using Newtonsoft.Json;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Stubs.Services.Billing;

/// <summary>
/// The billing state shared by <c>ClientPortalService</c> and the stand-in web server
/// (<c>ClientPortalStandIn</c>). A client has no subscription, a balance of 0 and every payment is
/// refused until a test sets a subscription or a balance. <see cref="Instance"/> is the process-wide
/// instance both use.
/// </summary>
public class BillingState
{
    // The Client Portal product id of valdaRia (the "productId"/"FromProduct" the code sends).
    public const int ValdaRiaProductId = 104;

    public static BillingState Instance { get; } = new BillingState();

    private readonly object gate = new object();
    private readonly Dictionary<(int ProductId, int ClientId), CurrentSubscriptionModel> subscriptions = new Dictionary<(int, int), CurrentSubscriptionModel>();
    private readonly Dictionary<int, string> customerCodes = new Dictionary<int, string>();
    private readonly Dictionary<int, decimal> balances = new Dictionary<int, decimal>();
    private readonly List<BillingPayment> payments = new List<BillingPayment>();

    // Sets (or, with null, removes) the client's current subscription to the product.
    public void SetSubscription(int clientId, CurrentSubscriptionModel subscription, int productId = ValdaRiaProductId)
    {
        lock (gate)
        {
            if (subscription == null)
                subscriptions.Remove((productId, clientId));
            else
                subscriptions[(productId, clientId)] = Clone(subscription);
        }
    }

    // A copy of the client's current subscription to the product, or null.
    public CurrentSubscriptionModel GetSubscription(int productId, int clientId)
    {
        lock (gate)
        {
            return subscriptions.TryGetValue((productId, clientId), out var subscription) ? Clone(subscription) : null;
        }
    }

    // The customer code the portal keeps for the client (used to find the client in the CRM).
    public void SetCustomerCode(int clientId, string customerCode)
    {
        lock (gate)
        {
            if (customerCode == null)
                customerCodes.Remove(clientId);
            else
                customerCodes[clientId] = customerCode;
        }
    }

    public string GetCustomerCode(int clientId)
    {
        lock (gate)
        {
            return customerCodes.TryGetValue(clientId, out var code) ? code : null;
        }
    }

    public void SetBalance(int clientId, decimal amount)
    {
        lock (gate)
        {
            balances[clientId] = amount;
        }
    }

    // The client's Gofive credit (coin) balance; 0 until set.
    public decimal GetBalance(int clientId)
    {
        lock (gate)
        {
            return balances.TryGetValue(clientId, out var amount) ? amount : 0m;
        }
    }

    /// <summary>
    /// Pays the items from the client's balance and records the attempt. Refused (nothing deducted)
    /// when there are no items, an amount is not positive, or the balance does not cover the total.
    /// </summary>
    public BillingPayment Pay(int clientId, int fromProduct, IEnumerable<CoinPaymentClientPortalItem> items, string remark)
    {
        var list = (items ?? Enumerable.Empty<CoinPaymentClientPortalItem>())
            .Select(i => new CoinPaymentClientPortalItem { ItemCode = i?.ItemCode, Amount = i?.Amount ?? 0m })
            .ToList();
        lock (gate)
        {
            var balance = balances.TryGetValue(clientId, out var amount) ? amount : 0m;
            var total = list.Sum(i => i.Amount);
            string refusal = null;
            if (list.Count == 0)
                refusal = "No payment items";
            else if (list.Any(i => i.Amount <= 0))
                refusal = "Payment amount must be positive";
            else if (balance < total)
                refusal = "Insufficient credit balance";

            if (refusal == null)
            {
                balance -= total;
                balances[clientId] = balance;
            }

            var payment = new BillingPayment
            {
                ClientId = clientId,
                FromProduct = fromProduct,
                Items = list,
                Remark = remark,
                Total = total,
                Accepted = refusal == null,
                RefusalReason = refusal,
                BalanceAfter = balance,
                Time = DateTimeOffset.UtcNow
            };
            payments.Add(payment);
            return payment;
        }
    }

    // Every payment attempt (accepted or refused), optionally of one client.
    public List<BillingPayment> GetPayments(int? clientId = null)
    {
        lock (gate)
        {
            return payments.Where(p => clientId == null || p.ClientId == clientId).ToList();
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            subscriptions.Clear();
            customerCodes.Clear();
            balances.Clear();
            payments.Clear();
        }
    }

    private static T Clone<T>(T value)
    {
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }
}
