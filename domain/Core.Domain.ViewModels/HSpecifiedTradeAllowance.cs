/*
 * Discount of a document header: its amount and its reason, both kept as text.
 */
namespace valdaRia.Core.Domain.ViewModels;

// The document discount.
public class HSpecifiedTradeAllowance
{
    public string ActualAmount { get; set; }
    public string Reason { get; set; }
}
