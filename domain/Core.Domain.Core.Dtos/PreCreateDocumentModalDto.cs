namespace valdaRia.Core.Domain.Core.Dtos;

// Coin cost preview of creating documents from the web form.
public class PreCreateDocumentModalDto
{
    public bool IsSubscriptionActive { get; set; }
    public bool ProfileHasSms { get; set; }
    public decimal CoinForDocument { get; set; }
    public decimal CoinForSms { get; set; }
    public decimal TotalCoinNeeded { get; set; }
    public decimal CoinBalance { get; set; }
}
