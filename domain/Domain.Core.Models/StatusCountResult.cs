namespace valdaRia.Domain.Core.Models;

// Number of rows with one status id.
public class StatusCountResult
{
    public int StatusId { get; set; }
    public int Count { get; set; }
}
