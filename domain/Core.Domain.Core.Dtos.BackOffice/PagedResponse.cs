namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

// One page of a back-office list. Page is 0-based; TotalRowCount and Count cover all pages.
public class PagedResponse<T>
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public string NextCursor { get; set; }
    public int TotalRowCount { get; set; }
    public Dictionary<string, object> PropertySummaries { get; set; }
    public List<T> Result { get; set; } = new List<T>();
    public int Count { get; set; }
}
