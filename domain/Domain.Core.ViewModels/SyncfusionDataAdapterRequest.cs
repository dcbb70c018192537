namespace valdaRia.Domain.Core.ViewModels;

// The query a Syncfusion grid data adapter posts: paging, sorting, filtering and search.
public class SyncfusionDataAdapterRequest
{
    public int Skip { get; set; }
    public int Take { get; set; }
    public bool RequiresCounts { get; set; }
    public List<SyncfusionSort> Sorted { get; set; } = new();
    public List<SyncfusionWhereFilter> Where { get; set; } = new();
    public List<SyncfusionSearchFilter> Search { get; set; } = new();
}
