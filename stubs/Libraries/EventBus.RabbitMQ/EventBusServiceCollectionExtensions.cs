// Stand-in for the EventBus library: a small replacement over RabbitMQ.Client 7.
using EventBus.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace EventBus.RabbitMQ;

public static class EventBusServiceCollectionExtensions
{
    /// <summary>Registers IEventBus (singleton) with settings bound from <paramref name="section"/>.</summary>
    public static IServiceCollection AddRabbitMqEventBus(this IServiceCollection services, IConfiguration section)
    {
        var settings = new EventBusSettings();
        section?.Bind(settings);
        return services.AddRabbitMqEventBus(settings);
    }

    public static IServiceCollection AddRabbitMqEventBus(this IServiceCollection services, EventBusSettings settings)
    {
        services.AddSingleton(settings ?? new EventBusSettings());
        services.AddSingleton<IEventBus, RabbitMQEventBus>();
        return services;
    }
}
