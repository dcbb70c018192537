// Stand-in web server for the outside servers: one trader status update the ebXML gateway stand-in received.
namespace valdaRia.Stubs.Services.StandIn;

public class EbXmlPost
{
    public string TaxId { get; set; }
    public string PartyId { get; set; }
    public string Status { get; set; }
    public string Path { get; set; }
    public string Body { get; set; }
    public DateTimeOffset Time { get; set; }
}
