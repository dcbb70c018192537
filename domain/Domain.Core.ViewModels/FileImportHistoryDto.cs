namespace valdaRia.Domain.Core.ViewModels;

// One imported file. R2FileName is the GUID name of the stored copy
// ("EXCELIMPORTHISTORY/{taxId}/excelHistory/{R2FileName}.xlsx").
public class FileImportHistoryDto
{
    public long Id { get; set; }
    public string CompanyCode { get; set; }
    public string EtaxNo { get; set; }
    public string InputFileName { get; set; }
    public string R2FileName { get; set; }
    public string FileExtension { get; set; }
    public int DocumentCount { get; set; }
    public int StatusId { get; set; }
    public string CreatedBy { get; set; }
    public DateTime DateCreated { get; set; }
}
