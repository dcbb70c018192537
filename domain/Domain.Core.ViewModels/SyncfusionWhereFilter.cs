namespace valdaRia.Domain.Core.ViewModels;

// A filter condition; a complex one combines its predicates with Condition ("and" / "or").
public class SyncfusionWhereFilter
{
    public string Field { get; set; }
    public string Operator { get; set; }
    public object Value { get; set; }
    public bool IgnoreCase { get; set; }
    public bool IsComplex { get; set; }
    public string Condition { get; set; }
    public List<SyncfusionWhereFilter> Predicates { get; set; } = new();
}
