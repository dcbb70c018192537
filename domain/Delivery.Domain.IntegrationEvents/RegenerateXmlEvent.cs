/*
 * Names one document by EtaxNo and DocumentNo whose XML is to be regenerated;
 * RegenerateXmlEventHandler consumes it.
 */
using EventBus.Events;

namespace valdaRia.Delivery.Domain.IntegrationEvents;

public record RegenerateXmlEvent : IntegrationEvent
{
    public RegenerateXmlEvent()
    {
    }

    public RegenerateXmlEvent(string etaxNo, string documentNo)
    {
        EtaxNo = etaxNo;
        DocumentNo = documentNo;
    }

    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
}
