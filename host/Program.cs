using Microsoft.Extensions.Hosting;

namespace valdaRia.Host;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Settings, templates and data files are copied beside the program; relative paths start there.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(
            new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        ValdaRiaComposition.ConfigureServices(builder.Services, builder.Configuration);
        using var host = builder.Build();
        await ValdaRiaComposition.StartAsync(host.Services);
        await host.RunAsync();
    }
}
