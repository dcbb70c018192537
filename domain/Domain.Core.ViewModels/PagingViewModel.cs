namespace valdaRia.Domain.Core.ViewModels;

// Simple paging: one-based page number and page size.
public class PagingViewModel
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
}
