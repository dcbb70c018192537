/*
 * One item of a subscription plan, linking a PlanCode to an ItemCode of a given Type.
 */
namespace valdaRia.Core.Domain.Core.Dtos;

public class SubscriptionDetailItemsDto
{
    public int SubscriptionDetailItemsId { get; set; }
    public string PlanCode { get; set; }
    public int Type { get; set; }
    public string ItemCode { get; set; }
}
