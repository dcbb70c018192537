namespace valdaRia.Core.Domain.Core.Dtos;

// CoinVolume holds the coin price tiers; CoinPerTrans is the flat price used without tiers.
public class SubscriptionDetailDto
{
    public int? SubscriptionId { get; set; }
    public List<SubscriptionCoinVolumeDto> CoinVolume { get; set; }
    public decimal SmsCoin { get; set; }
    public decimal CoinPerTrans { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
}
