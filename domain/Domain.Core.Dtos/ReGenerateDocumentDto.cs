namespace valdaRia.Domain.Core.Dtos;

// Selects the jobs of a company, created in a date range, whose documents are to be generated
// again.
public class ReGenerateDocumentDto
{
    public string CompanyCode { get; set; }
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    public List<string> EtaxNos { get; set; } = new();
}
