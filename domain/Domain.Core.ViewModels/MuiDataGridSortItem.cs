/*
 * One sort entry of a MUI data grid request: column and direction.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class MuiDataGridSortItem
{
    public string Field { get; set; }
    // "asc" or "desc".
    public string Sort { get; set; }
}
