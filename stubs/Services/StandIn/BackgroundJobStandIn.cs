// Stand-in web server for the outside servers: the background job service
// (POST {BackgroundServiceApiEndPoint}/ScheduleAnyJobs/trigger-Job/{jobId}). Records the triggers.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace valdaRia.Stubs.Services.StandIn;

public class BackgroundJobStandIn
{
    private readonly object gate = new();
    private readonly List<TriggeredJob> triggers = new();

    public IReadOnlyList<TriggeredJob> Triggers
    {
        get { lock (gate) { return triggers.ToList(); } }
    }

    public void Reset()
    {
        lock (gate) { triggers.Clear(); }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/backgroundjobs/ScheduleAnyJobs/trigger-Job/{jobId}", (string jobId) =>
        {
            lock (gate) { triggers.Add(new TriggeredJob { JobId = jobId, Time = DateTimeOffset.UtcNow }); }
            return Results.Ok();
        });
    }
}
