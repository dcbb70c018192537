/*
 * Groups the parts of one imported document header, each held as its own object with its own
 * fields.
 */
namespace valdaRia.Core.Domain.ViewModels;

// The header of an imported document. Amounts and dates are text as sent.
public class Header
{
    /// <summary>
    /// Every part is created empty when a Header is constructed, so its fields can be read without
    /// a null check unless a caller sets the part to null.
    /// </summary>
    public HExchangedDocument ExchangedDocument { get; set; } = new();
    public HSellerTradeParty SellerTradeParty { get; set; } = new();
    public HBuyerTradeParty BuyerTradeParty { get; set; } = new();
    public HAdditionalReferencedDocument AdditionalReferencedDocument { get; set; } = new();
    public HSpecifiedTradeAllowance SpecifiedTradeAllowance { get; set; } = new();
    public HApplicableTradeTax ApplicableTradeTax { get; set; } = new();
    public HSpecifiedTradeSettlementHeaderMonetarySummation SpecifiedTradeSettlementHeaderMonetarySummation { get; set; } = new();
    public HCustom Custom { get; set; } = new();
}
