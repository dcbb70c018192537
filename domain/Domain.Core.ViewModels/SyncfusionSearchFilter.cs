/*
 * One search of a Syncfusion grid request; Fields starts as an empty list.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class SyncfusionSearchFilter
{
    public List<string> Fields { get; set; } = new();
    public string Key { get; set; }
    public string Operator { get; set; }
    public bool IgnoreCase { get; set; }
}
