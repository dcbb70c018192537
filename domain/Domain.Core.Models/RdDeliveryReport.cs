using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One status report of a Revenue Department submission, matched to documents by ConversationId.
public class RdDeliveryReport
{
    [Key]
    public long Id { get; set; }
    public string ConversationId { get; set; }
    public string CompanyCode { get; set; }
    // TransferRdStatus
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime? DateSent { get; set; }
}
