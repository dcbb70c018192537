/*
 * Carries RD's answer for one document: the status to store and the conversation id to record.
 */
using MediatR;

namespace valdaRia.Core.Domain.Commands;

public class ProcessRdTaxInvoiceResponseCommand : IRequest<bool>
{
    public ProcessRdTaxInvoiceResponseCommand()
    {
    }

    /// <summary>
    /// StatusId holds a TransferRdStatus value as a number, and the handler casts it back; message
    /// and dateResponse are optional.
    /// </summary>
    public ProcessRdTaxInvoiceResponseCommand(string etaxNo, string documentNo, string conversationId, int statusId, string message = null, DateTime? dateResponse = null)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
        ConversationId = conversationId;
        StatusId = statusId;
        Message = message;
        DateResponse = dateResponse;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    /// <summary>
    /// A value that is null or whitespace leaves the stored conversation id unchanged.
    /// </summary>
    public string ConversationId { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime? DateResponse { get; set; }
}
