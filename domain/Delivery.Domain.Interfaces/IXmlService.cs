/*
 * Regenerates the XML of one document, given its EtaxNo and DocumentNo.
 */
namespace valdaRia.Delivery.Domain.Interfaces;

public interface IXmlService
{
    Task ReGenerateXml(string etaxNo, string documentNo);
}
