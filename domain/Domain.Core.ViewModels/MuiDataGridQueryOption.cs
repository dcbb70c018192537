namespace valdaRia.Domain.Core.ViewModels;

// The server-side query of a MUI data grid: zero-based page, page size, sort and filter models.
public class MuiDataGridQueryOption
{
    public int Page { get; set; }
    public int PageSize { get; set; } = 25;
    public List<MuiDataGridSortItem> SortModel { get; set; } = new();
    public MuiDataGridFilterModel FilterModel { get; set; } = new();
}
