using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// Client Portal item code of a plan, per item type.
public class SubscriptionDetailItems
{
    [Key]
    public int SubscriptionDetailItemsId { get; set; }
    public string PlanCode { get; set; }
    public int Type { get; set; }
    public string ItemCode { get; set; }
}
