using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain.Models;

// One document of the transfer (RD submission) report grid.
[Keyless]
public class TransferDeliveryReport
{
    public string EtaxNo { get; set; }
    public DateTime DateCycle { get; set; }
    public string DataFileName { get; set; }
    public DateTime ProcessDate { get; set; }
    public string DocumentType { get; set; }
    public string DocumentNo { get; set; }
    public DateTime IssueDate { get; set; }
    public string BuyerNo { get; set; }
    public string BuyerName { get; set; }
    public decimal? Price { get; set; }
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }
    // RD status id as text.
    public string RDStatus { get; set; }
}
