namespace valdaRia.Domain.Core.Models;

// The product of an imported document line; amounts are text as sent.
public class DIncludedSupplyChainTradeLineItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string ChargeAmount { get; set; }
    public string BilledQuantity { get; set; }
    public string BilledQuantityUnit { get; set; }
}
