using EventBus.Events;

namespace valdaRia.Core.Domain.Events;

// Published into the delayed queue after a document was sent to RD, to re-check its RD answer.
public record HandleRDResponseOneHoursEvent : IntegrationEvent
{
    public HandleRDResponseOneHoursEvent()
    {
    }

    public HandleRDResponseOneHoursEvent(string etaxNo, string documentNo, string conversationId)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
        ConversationId = conversationId;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string ConversationId { get; set; }
}
