/*
 * Filter model of a MUI data grid: filter items joined by LogicOperator, plus quick-filter words.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class MuiDataGridFilterModel
{
    public List<MuiDataGridFilterItem> Items { get; set; } = new();
    // "and" or "or".
    public string LogicOperator { get; set; } = "and";
    public List<string> QuickFilterValues { get; set; } = new();
}
