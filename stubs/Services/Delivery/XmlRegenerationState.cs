// Stands in for the XML generator's queue of re-generation requests (what it was asked to re-generate).
namespace valdaRia.Stubs.Services.Delivery;

public class XmlRegenerationState
{
    public static XmlRegenerationState Instance { get; } = new XmlRegenerationState();

    private readonly object gate = new object();
    private readonly List<XmlRegenerationRequest> requests = new List<XmlRegenerationRequest>();

    public void Add(string etaxNo, string documentNo)
    {
        lock (gate)
        {
            requests.Add(new XmlRegenerationRequest { EtaxNo = etaxNo, DocumentNo = documentNo, Date = DateTime.UtcNow });
        }
    }

    public List<XmlRegenerationRequest> GetRequests()
    {
        lock (gate)
        {
            return requests.ToList();
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            requests.Clear();
        }
    }
}

public class XmlRegenerationRequest
{
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public DateTime Date { get; set; }
}
