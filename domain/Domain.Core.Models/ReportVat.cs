using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// Daily sales-VAT summary of one job order (product and template) for one day cycle.
[Keyless]
public class ReportVat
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
}
