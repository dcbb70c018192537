using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class SubscriptionDetail
{
    // Nullable CLR type because the mapping profile assigns it from a nullable DTO id; EF keeps the
    // column required.
    [Key]
    public int? SubscriptionDetailId { get; set; }
    public int SubscriptionId { get; set; }
    // JSON list of SubscriptionCoinVolumeDto (coin price tiers).
    public string CoinVolumeJson { get; set; }
    // The flat coin price of a document over the limit, used when there are no tiers.
    public decimal CoinPerTrans { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }

    [ForeignKey(nameof(SubscriptionId))]
    public Subscription Subscription { get; set; }
}
