namespace valdaRia.Domain.Core.ViewModels;

// Body of the Client Portal "gofivecredit/{clientId}/pay" call.
public class CoinPaymentClientPortalRequestModel
{
    public int FromProduct { get; set; }
    public List<CoinPaymentClientPortalItem> PaymentItems { get; set; } = new();
    public string Remark { get; set; }
}
