// Stand-in web server for the outside servers: one request the stand-in server received.
namespace valdaRia.Stubs.Services.StandIn;

public class RecordedRequest
{
    public string Method { get; set; }
    public string Path { get; set; }
    public string QueryString { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Body { get; set; }
    public int StatusCode { get; set; }
    public DateTimeOffset Time { get; set; }
}
