namespace valdaRia.Domain.Core.ViewModels;

// A daily sales-VAT summary of one job order (mapped from ReportVat); ReportFile and
// ReportFileName are set when the spreadsheet is requested.
public class ReportVatSummary
{
    public string CompanyCode { get; set; }
    public string JobOrderNo { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string ProductName { get; set; }
    public DateTime DateCycle { get; set; }
    public int TransactionQty { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime DateCreated { get; set; }
    public string ReportFileName { get; set; }
    public Stream ReportFile { get; set; }
}
