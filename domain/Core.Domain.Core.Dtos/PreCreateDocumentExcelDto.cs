namespace valdaRia.Core.Domain.Core.Dtos;

// Coin cost preview of one seller (company code) of an Excel import.
public class PreCreateDocumentExcelDto
{
    public string CompanyCode { get; set; }
    public bool IsSubscriptionActive { get; set; }
    public bool ProfileHasSms { get; set; }
    public decimal CoinForDocument { get; set; }
    public decimal CoinForSms { get; set; }
    public decimal TotalCoinPerCompany { get; set; }
}
