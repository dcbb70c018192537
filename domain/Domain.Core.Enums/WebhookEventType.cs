/*
 * Webhook event kinds: overall success, invoice generated, invoice delivered.
 */
namespace valdaRia.Domain.Core.Enums;

public enum WebhookEventType
{
    Success = 1,
    InvoiceGenerated = 2,
    InvoiceDelivered = 3
}
