using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// Name of a status id (job, document, delivery and RD statuses share one table).
public class Status
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StatusId { get; set; }
    public string StatusName { get; set; }
}
