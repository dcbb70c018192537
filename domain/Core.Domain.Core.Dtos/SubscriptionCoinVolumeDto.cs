namespace valdaRia.Core.Domain.Core.Dtos;

// One coin price tier: documents StartQty..EndQty (inclusive, 1-based position in the period)
// cost Coin each.
public class SubscriptionCoinVolumeDto
{
    public int StartQty { get; set; }
    public int EndQty { get; set; }
    public decimal Coin { get; set; }
}
