namespace valdaRia.Domain.Core.ViewModels;

// One page of a Syncfusion grid: the rows and the total row count of the query.
public class ListWithIndexOf<T>
{
    public List<T> Result { get; set; } = new();
    public int Count { get; set; }
}
