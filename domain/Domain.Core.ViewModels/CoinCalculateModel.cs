namespace valdaRia.Domain.Core.ViewModels;

// Result of pricing an import: whether it could be priced and the items to pay.
public class CoinCalculateModel
{
    public bool IsSuccess { get; set; }
    public CoinPaymentRequestModel RequestModel { get; set; }
}
