// Stand-in web server for the outside servers: the ebXML gateway (trader registration status,
// POST {GatewayEndpoint}/Traders/{taxId}/{partyId}/{status}). Records what it was sent.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace valdaRia.Stubs.Services.StandIn;

public class EbXmlGatewayStandIn
{
    private readonly object gate = new();
    private readonly List<EbXmlPost> posts = new();

    /// <summary>The HTTP status the gateway answers with (200 unless a test wants the gateway to fail).</summary>
    public int ResponseStatusCode { get; set; } = StatusCodes.Status200OK;

    public IReadOnlyList<EbXmlPost> Posts
    {
        get { lock (gate) { return posts.ToList(); } }
    }

    public void Reset()
    {
        lock (gate) { posts.Clear(); }
        ResponseStatusCode = StatusCodes.Status200OK;
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/ebxml/Traders/{taxId}/{partyId}/{status}", async (HttpRequest request, string taxId, string partyId, string status) =>
        {
            var post = new EbXmlPost
            {
                TaxId = taxId,
                PartyId = partyId,
                Status = status,
                Path = request.Path.Value,
                Body = await StandInHttp.ReadBodyAsync(request),
                Time = DateTimeOffset.UtcNow,
            };

            lock (gate) { posts.Add(post); }
            return Results.StatusCode(ResponseStatusCode);
        });
    }
}
