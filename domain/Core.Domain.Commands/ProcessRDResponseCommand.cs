/*
 * Identifies the document whose RD status becomes Failed when RD has still not answered eight
 * hours after sending; the eight-hour integration event handler sends it.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class ProcessRDResponseCommand : IRequest<bool>
{
    public ProcessRDResponseCommand()
    {
    }

    public ProcessRDResponseCommand(string etaxNo, string documentNo, string conversationId)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
        ConversationId = conversationId;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string ConversationId { get; set; }
}
