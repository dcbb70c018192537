using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One incoming API request; the response fields are copied from Response.
public class RequestLog
{
    [Key]
    public long Id { get; set; }
    public string EtaxNo { get; set; }
    public string Action { get; set; }
    public string IpAddress { get; set; }
    public string RawData { get; set; }
    public bool? IsBatch { get; set; }
    public bool? IsSuccess { get; set; }
    public int? StatusCode { get; set; }
    public string Message { get; set; }
    public DateTime DateCreated { get; set; }
}
