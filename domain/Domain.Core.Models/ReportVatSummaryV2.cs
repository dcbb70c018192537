using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// One day and product of the V2 daily sales-VAT export.
[Keyless]
public class ReportVatSummaryV2
{
    public DateTime DateCreated { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string ProductName { get; set; }
    public int TransactionQty { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal TotalVat { get; set; }
    public decimal TotalAmount { get; set; }
}
