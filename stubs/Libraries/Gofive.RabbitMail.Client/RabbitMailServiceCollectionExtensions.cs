// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
using Gofive.RabbitMail.Client.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Gofive.RabbitMail.Client;

public static class RabbitMailServiceCollectionExtensions
{
    /// <summary>
    /// Registers the named HttpClient "RabbitMailClient" with <paramref name="endpoint"/> as base address
    /// and IRabbitMailClient (transient) over it, sending <paramref name="apiKey"/> in the ApiKey header.
    /// </summary>
    public static IServiceCollection AddRabbitMailClient(this IServiceCollection services, string endpoint, string apiKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        var baseAddress = new Uri(endpoint.EndsWith('/') ? endpoint : endpoint + "/");

        services.AddHttpClient(RabbitMailClient.HttpClientName, client => client.BaseAddress = baseAddress);
        services.AddTransient<IRabbitMailClient>(provider => new RabbitMailClient(
            provider.GetRequiredService<IHttpClientFactory>().CreateClient(RabbitMailClient.HttpClientName), apiKey));
        return services;
    }
}
