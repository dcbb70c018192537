/*
 * Entity for one event in a document's timeline, tied to the document by EtaxNo and DocumentNo but
 * with no navigation property. The NotMapped members are not stored. CreatedDate and CreatedUserId
 * only expose stored columns under other names. The settable ones start empty and are left for
 * callers to fill for display.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// One timeline event of a document.
public class JobTaskDetailHistory
{
    [Key]
    public long Id { get; set; }
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    // EventHistoryType
    public int EventId { get; set; }
    public string Description { get; set; }
    // JSON of MetadataHistoryRequestDto.
    public string MetaData { get; set; }
    public string CreatedByUserId { get; set; }
    // UserHistoryType
    public int CreatedByUserType { get; set; }
    public DateTime DateCreated { get; set; }

    [NotMapped]
    public DateTime CreatedDate => DateCreated;
    [NotMapped]
    public string CreatedUserId => CreatedByUserId;
    [NotMapped]
    public string CreatedFullName { get; set; }
    [NotMapped]
    public string CreatedPictureUrl { get; set; }
    [NotMapped]
    public string MainDocumentNo { get; set; }
    [NotMapped]
    public string MainTemplateToken { get; set; }
    [NotMapped]
    public int? StatusId { get; set; }
}
