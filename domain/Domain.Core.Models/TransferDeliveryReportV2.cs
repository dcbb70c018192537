using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// One document of the V2 transfer (RD submission) report.
[Keyless]
public class TransferDeliveryReportV2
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
