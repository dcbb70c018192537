using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// A document waiting to be sent to the Revenue Department (stored procedure result).
[Keyless]
public class JobTaskDetailForRdDelivery
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string SellerTaxNo { get; set; }
    public string ConversationId { get; set; }
    public string Xmlpath { get; set; }
    public DateTime? DateAutoSendRd { get; set; }
    public DateTime DateCreated { get; set; }
}
