using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One uploaded import file; the file is kept in R2 under R2FileName (a GUID) + FileExtension.
public class FileImportHistory
{
    [Key]
    public long Id { get; set; }
    public string CompanyCode { get; set; }
    public string InputFileName { get; set; }
    public string FileExtension { get; set; }
    public string R2FileName { get; set; }
    public string EtaxNo { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
}
