namespace valdaRia.Domain.Core.Models;

// The discount of an imported document line.
public class DSpecifiedTradeAllowance
{
    public string ActualAmount { get; set; }
    public string Reason { get; set; }
}
