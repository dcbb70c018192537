namespace valdaRia.Domain.Core.ViewModels;

// One page of a MUI data grid: the rows (null when the query failed) and the total row count.
public class MuiDataGridResponse<T>
{
    public List<T> Result { get; set; } = new();
    public int Count { get; set; }
}
