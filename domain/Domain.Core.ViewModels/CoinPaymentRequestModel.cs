/*
 * Coin payment request: the items to pay and a remark.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class CoinPaymentRequestModel
{
    public List<CoinPaymentItem> ItemCodes { get; set; } = new();
    public string Remark { get; set; }
}
