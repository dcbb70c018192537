using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using valdaRia.Domain.Core.Models;
using valdaRia.Host;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace valdaRia.Tests;

/// <summary>
/// The program as the start composes it, on its own PostgreSQL database and its own RabbitMQ
/// exchange, with the stand-in server in-process. One per test class; the database is dropped after.
/// </summary>
public class ValdaRiaFixture : IAsyncLifetime
{
    /// <summary>
    /// Twelve random hex characters make one name that serves as the database, exchange,
    /// subscription and temp-folder name, so fixtures do not collide.
    /// </summary>
    public string Name { get; } = "valdaria_test_" + Guid.NewGuid().ToString("N")[..12];
    public StandInServer Server { get; private set; }
    public IConfiguration Configuration { get; private set; }
    public ServiceProvider Provider { get; private set; }

    public async Task InitializeAsync()
    {
        // Relative paths, such as the profile-images folder used by the tests, resolve under the
        // output directory.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Server = await StandInServer.StartAsync("http://127.0.0.1:0");
        // The state is static and shared across fixtures, so it is cleared for each class.
        StandInServer.State.Reset();
        var settings = new Dictionary<string, string>(Server.HostSettings())
        {
            ["ConnectionStrings:ValdaRia"] = $"Host=127.0.0.1;Port=5432;Database={Name};Username=postgres;Password=postgres",
            ["EventBus:ExchangeName"] = Name,
            ["EventBus:SubscriptionClientName"] = Name,
            ["StorageSettings:RootPath"] = Path.Combine(Path.GetTempPath(), Name, "r2"),
            ["DocOneSettings:RootPath"] = Path.Combine(Path.GetTempPath(), Name, "docone"),
        };
        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json")
            .AddInMemoryCollection(settings)
            .Build();
        var services = new ServiceCollection();
        ValdaRiaComposition.ConfigureServices(services, Configuration);
        Provider = services.BuildServiceProvider();
        await ValdaRiaComposition.StartAsync(Provider);
    }

    public AsyncServiceScope Scope() => Provider.CreateAsyncScope();

    public async Task DisposeAsync()
    {
        await using (var scope = Scope())
        {
            // The database is dropped while the provider still exists, because the context comes
            // from it.
            await scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>().Database.EnsureDeletedAsync();
        }
        await Provider.DisposeAsync();
        await Server.DisposeAsync();
    }
}
