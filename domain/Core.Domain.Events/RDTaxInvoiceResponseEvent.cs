using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// The RD gateway's answer for one submitted document. StatusId is an RD status:
// 4001 waiting, 4002 acknowledged, 4003 accepted, 4004 rejected.
public record RDTaxInvoiceResponseEvent : IntegrationEvent
{
    public RDTaxInvoiceResponseEvent()
    {
    }

    public RDTaxInvoiceResponseEvent(string etaxNo, string documentNo, string conversationId, int statusId, string message = null)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
        ConversationId = conversationId;
        StatusId = statusId;
        Message = message;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string ConversationId { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime? DateResponse { get; set; }
}
