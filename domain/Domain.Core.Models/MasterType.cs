using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// Master data rows: default configuration values (MasterTypeId = (int)DefaultConfig) and
// categorised lists such as the coin service cost categories (grouped by ParentId).
public class MasterType
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MasterTypeId { get; set; }
    public int? ParentId { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string NameEn { get; set; }
    public string Value { get; set; }
    public string Description { get; set; }
    public int? Sequence { get; set; }
    public bool IsActive { get; set; }
}
