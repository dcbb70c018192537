/*
 * Registers DomainNotificationHandler as the scoped IDomainNotificationHandler, so everything
 * resolved in one scope shares a single handler instance.
 */
using valdaRia.Domain.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace valdaRia.Core.Application.Configurations;

internal static class DomainEventsBootStrapper
{
    public static IServiceCollection AddDomainEventsServices( this IServiceCollection services)
    {
        services.AddScoped<IDomainNotificationHandler, DomainNotificationHandler>();
        
        return services;
    }
}
