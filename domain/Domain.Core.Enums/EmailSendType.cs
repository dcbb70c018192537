/*
 * Kinds of document email: sending the PDF, or a cancellation.
 */
namespace valdaRia.Domain.Core.Enums;

public enum EmailSendType
{
    SendPdfDocument = 1,
    CancelDocument = 2
}
