/*
 * Names the document whose RD answer is checked one hour after sending; the parameterless
 * constructor lets the command be built property by property.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class HandleRDResponseCommand : IRequest<bool>
{
    public HandleRDResponseCommand()
    {
    }

    public HandleRDResponseCommand(string etaxNo, string documentNo, string conversationId)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
        ConversationId = conversationId;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string ConversationId { get; set; }
}
