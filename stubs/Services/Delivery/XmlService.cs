// Stands in for the XML generator's re-generation entry point: each request is recorded in XmlRegenerationState.
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Stubs.Services.Delivery;

namespace valdaRia.Delivery.Application.Services;

public class XmlService : IXmlService
{
    private readonly XmlRegenerationState state;

    public XmlService() : this(XmlRegenerationState.Instance)
    {
    }

    public XmlService(XmlRegenerationState state)
    {
        this.state = state ?? XmlRegenerationState.Instance;
    }

    public Task ReGenerateXml(string etaxNo, string documentNo)
    {
        if (string.IsNullOrWhiteSpace(etaxNo))
            throw new ArgumentException("An e-Tax job number is required.", nameof(etaxNo));
        if (string.IsNullOrWhiteSpace(documentNo))
            throw new ArgumentException("A document number is required.", nameof(documentNo));
        state.Add(etaxNo, documentNo);
        return Task.CompletedTask;
    }
}
