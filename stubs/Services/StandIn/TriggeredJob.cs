// Stand-in web server for the outside servers: one job trigger the background job stand-in received.
namespace valdaRia.Stubs.Services.StandIn;

public class TriggeredJob
{
    public string JobId { get; set; }
    public DateTimeOffset Time { get; set; }
}
