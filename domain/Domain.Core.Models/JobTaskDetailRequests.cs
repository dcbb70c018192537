using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// The buyer address of a request, as Address JSON; shares the request's id.
public class JobTaskDetailRequests
{
    [Key]
    [ForeignKey(nameof(JobTaskRequests))]
    public Guid JobTaskRequestId { get; set; }
    public string Details { get; set; }

    public JobTaskRequests JobTaskRequests { get; set; }
}
