namespace valdaRia.Core.Domain.ViewModels;

// TaxId is the 13-digit tax id followed by the 5-digit branch (18 characters).
public class HSellerTradeParty
{
    public string Id { get; set; }
    public string TaxId { get; set; }
    public string Name { get; set; }
}
