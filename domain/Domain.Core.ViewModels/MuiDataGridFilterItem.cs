namespace valdaRia.Domain.Core.ViewModels;

public class MuiDataGridFilterItem
{
    public string Field { get; set; }
    // MUI operator name, e.g. "contains", "equals", "is", "isAnyOf", "after", "before".
    public string Operator { get; set; }
    public object Value { get; set; }
}
