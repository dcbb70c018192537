/*
 * Carries a document's EtaxNo, DocumentNo and company code, together with the WebhookEventType to
 * notify.
 */
using EventBus.Events;

namespace valdaRia.Core.Generator.Events;

public record WebhookNotificationEvent : IntegrationEvent
{
    public WebhookNotificationEvent()
    {
    }

    /// <summary>
    /// The parameters share the property names, so each assignment needs this. to set the property
    /// rather than reassign the parameter.
    /// </summary>
    public WebhookNotificationEvent(string EtaxNo, string DocumentNo, string CompanyCode, WebhookEventType TransferEventType)
    {
        this.EtaxNo = EtaxNo;
        this.DocumentNo = DocumentNo;
        this.CompanyCode = CompanyCode;
        this.TransferEventType = TransferEventType;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public WebhookEventType TransferEventType { get; set; }
}
