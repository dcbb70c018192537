using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// The request that created one document: its delivery and document as DataImportModel JSON.
public class RequestLogDetail
{
    [Key]
    public long Id { get; set; }
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string GroupId { get; set; }
    public string RawData { get; set; }
    public bool IsSuccess { get; set; }
    public DateTime DateCreated { get; set; }

    [ForeignKey(nameof(EtaxNo) + "," + nameof(DocumentNo))]
    public JobTaskDetail JobTaskDetail { get; set; }
}
