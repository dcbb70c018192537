namespace valdaRia.Core.Domain.ViewModels;

// Price before VAT, VAT and grand total of the document.
public class HSpecifiedTradeSettlementHeaderMonetarySummation
{
    public string TaxBasisTotalAmount { get; set; }
    public string TaxTotalAmount { get; set; }
    public string GrandTotalAmount { get; set; }
}
