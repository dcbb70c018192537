// Stand-in web server for the outside servers, run as a program:
//   dotnet run --project stubs/Services -- [--urls http://127.0.0.1:5080] [--port 5080] [--data state.json]
// (also the settings StandIn:Urls / StandIn:Port / StandIn:Data, e.g. env STANDIN__PORT). Waits for Ctrl+C.
using Microsoft.Extensions.Configuration;
using valdaRia.Stubs.Services.StandIn;

namespace valdaRia.Stubs.Services;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();

        var url = configuration["urls"] ?? configuration["StandIn:Urls"];
        var port = configuration["port"] ?? configuration["StandIn:Port"];
        if (string.IsNullOrWhiteSpace(url))
        {
            url = string.IsNullOrWhiteSpace(port) ? StandInServer.DefaultUrl : $"http://127.0.0.1:{int.Parse(port)}";
        }
        else
        {
            // "--urls" may list several addresses; the first one is served.
            url = url.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)[0];
        }

        var data = configuration["data"] ?? configuration["StandIn:Data"];
        if (!string.IsNullOrWhiteSpace(data))
        {
            StandInServer.State.LoadJsonFile(data);
        }

        var server = await StandInServer.StartAsync(url);
        Console.WriteLine($"Stand-in server listening on {server.BaseUrl}");
        foreach (var setting in server.HostSettings())
        {
            Console.WriteLine($"  {setting.Key} = {setting.Value}");
        }

        await server.WaitForShutdownAsync();
        await server.Stop();
    }
}
