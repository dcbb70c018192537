using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// Two uses share this name: a row of the document type table (DocumentCode, names), and an
// imported document inside a DeliveryModel (Header, Details, Remark), which is not stored.
public class Document
{
    // e.g. "380", "388", "T01".
    [Key]
    public string DocumentCode { get; set; }
    public string DocumentSymbol { get; set; }
    public string DocumentNameTh { get; set; }
    public string DocumentNameEn { get; set; }

    [NotMapped]
    public Header Header { get; set; }
    [NotMapped]
    public List<Detail> Details { get; set; } = new();
    [NotMapped]
    public string Remark { get; set; }
}
