using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace valdaRia.Core.Data.Repository;

/// <summary>
/// Registers the data layer: the context on PostgreSQL and, scoped, every repository class of this
/// namespace under each repository interface it implements.
/// </summary>
public static class DataLayerBootStrapper
{
    public static IServiceCollection AddValdaRiaData(this IServiceCollection services, string connectionString)
    {
        services.AddDbContext<ValdaRiaDbContext>(options => options.UseNpgsql(connectionString));
        var repositories = typeof(DataLayerBootStrapper).Assembly.GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.Namespace == typeof(DataLayerBootStrapper).Namespace);
        foreach (var implementation in repositories)
        {
            foreach (var contract in implementation.GetInterfaces().Where(i => !i.IsGenericType && i.Name.EndsWith("Repository")))
            {
                services.TryAddScoped(contract, implementation);
            }
        }
        return services;
    }
}
