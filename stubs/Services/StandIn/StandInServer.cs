// Stand-in web server for the outside servers the application calls over HTTP (RabbitMail, Client
// Portal, Gofive Core, HR profile, Shopee, Lazada, Microsoft login, FlowAccount and password tokens,
// Business Central, ebXML gateway, background jobs). ASP.NET Core minimal API bound to 127.0.0.1,
// started in-process by the test fixture or by Program.Main. State: StandInServer.State.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace valdaRia.Stubs.Services.StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    public const int DefaultPort = 5080;
    public const string DefaultUrl = "http://127.0.0.1:5080";

    private readonly WebApplication app;
    private int stopped;

    private StandInServer(WebApplication app, string baseUrl)
    {
        this.app = app;
        BaseUrl = baseUrl;
    }

    /// <summary>The state of every stand-in; tests read and set it (State.Reset() empties it).</summary>
    public static StandInState State { get; } = new();

    /// <summary>The address the server listens on, e.g. "http://127.0.0.1:5080" (no trailing slash).</summary>
    public string BaseUrl { get; }

    /// <summary>The value of the Configuration row BackgroundServiceApiEndPoint (1012).</summary>
    public string BackgroundJobsEndpoint => BaseUrl + "/backgroundjobs";

    /// <summary>
    /// Starts the server on 127.0.0.1 at the port of <paramref name="url"/> (default 5080; port 0
    /// picks a free port, see BaseUrl). Only http is served.
    /// </summary>
    public static async Task<StandInServer> StartAsync(string url)
    {
        var port = DefaultPort;
        if (!string.IsNullOrWhiteSpace(url))
        {
            var uri = new Uri(url);
            if (uri.Scheme != Uri.UriSchemeHttp)
            {
                throw new ArgumentException("The stand-in server serves http only.", nameof(url));
            }

            port = uri.Port;
        }

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ApplicationName = typeof(StandInServer).Assembly.GetName().Name,
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

        var app = builder.Build();
        app.Use(RecordAsync);
        MapEndpoints(app);
        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
            ?? $"http://127.0.0.1:{port}";
        return new StandInServer(app, address.TrimEnd('/'));
    }

    /// <summary>Stops the server; the state stays as it is (State.Reset() empties it).</summary>
    public async Task Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 1)
        {
            return;
        }

        await app.StopAsync();
        await app.DisposeAsync();
    }

    public ValueTask DisposeAsync() => new(Stop());

    /// <summary>Completes when the server is shut down (Ctrl+C / SIGTERM when run as a program).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    /// <summary>
    /// The host settings (configuration key → value) that point the application at this server.
    /// The database row BackgroundServiceApiEndPoint ships with the schema for the default port.
    /// </summary>
    public IReadOnlyDictionary<string, string> HostSettings() => HostSettingsFor(BaseUrl);

    public static IReadOnlyDictionary<string, string> HostSettingsFor(string baseUrl)
    {
        baseUrl = baseUrl.TrimEnd('/');
        return new Dictionary<string, string>
        {
            ["MailNotificationConfiguration:Endpoint"] = baseUrl + "/rabbitmail",
            ["HttpClients:RabbitMailHttpClient"] = baseUrl + "/rabbitmail/",
            ["HttpClients:ClientPortalClient"] = baseUrl + "/clientportal/",
            ["HttpClients:GofiveCoreClient"] = baseUrl + "/gofivecore/",
            ["HttpClients:EmpeoClient"] = baseUrl + "/empeo/",
            ["HttpClients:MicrosoftLoginClient"] = baseUrl + "/microsoftlogin/",
            ["HttpClients:D365BusinessCentralClient"] = baseUrl + "/businesscentral/",
            ["HttpClients:FlowAccountClient"] = baseUrl + "/flowaccount/",
            // Shopee paths start with "/api/v2/...", so they resolve against the server root.
            ["HttpClients:ShopeeClient"] = baseUrl + "/",
            ["ShopeeSettings:BaseUrl"] = baseUrl + "/",
            ["LazadaSettings:BaseUrl"] = baseUrl + LazadaStandIn.Prefix,
            ["AppSettings:AddressGetToken"] = baseUrl + "/identity/connect/token",
            ["CpaSettings:GatewayEndpoint"] = baseUrl + "/ebxml",
        };
    }

    private static void MapEndpoints(WebApplication app)
    {
        State.SignIn.Map(app);
        State.RabbitMail.Map(app);
        State.ClientPortal.Map(app);
        State.GofiveCore.Map(app);
        State.HrProfiles.Map(app);
        State.BusinessCentral.Map(app);
        State.Shopee.Map(app);
        State.Lazada.Map(app);
        State.EbXml.Map(app);
        State.BackgroundJobs.Map(app);

        app.MapFallback((HttpRequest request) => StandInHttp.Json(new Dictionary<string, object>
        {
            ["error"] = "not_found",
            ["message"] = $"The stand-in server does not serve {request.Method} {request.Path}.",
        }, StatusCodes.Status404NotFound));
    }

    private static async Task RecordAsync(HttpContext context, Func<Task> next)
    {
        var request = context.Request;
        var recorded = new RecordedRequest
        {
            Method = request.Method,
            Path = request.Path.Value,
            QueryString = request.QueryString.Value,
            Body = await StandInHttp.ReadBodyAsync(request),
            Time = DateTimeOffset.UtcNow,
        };
        foreach (var header in request.Headers)
        {
            recorded.Headers[header.Key] = header.Value.ToString();
        }

        try
        {
            await next();
        }
        finally
        {
            recorded.StatusCode = context.Response.StatusCode;
            State.Record(recorded);
        }
    }
}
