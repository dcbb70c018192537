namespace valdaRia.Domain.Core.ViewModels;

// A document of one product on one day; DataType is "Base" or "Reference".
public class DailyJobTaskDetail
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string RefDocumentNo { get; set; }
    public string DataType { get; set; }
    public int StatusId { get; set; }
    public decimal? Price { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
}
