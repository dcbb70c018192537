/*
 * One sort entry of a Syncfusion grid request: column name and direction.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class SyncfusionSort
{
    public string Name { get; set; }
    // "ascending" or "descending".
    public string Direction { get; set; }
}
