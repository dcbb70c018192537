namespace valdaRia.Domain.Core.Models;

// A file stored in DocOne.
public class DocOneFile
{
    public long FileId { get; set; }
    public string CompanyCode { get; set; }
    public string FileName { get; set; }
    public string FilePath { get; set; }
}
