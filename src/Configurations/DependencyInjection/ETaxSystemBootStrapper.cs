/*
 * Registers shared services, the in-memory mediator bus and event and command handlers with
 * dependency injection, returning the collection so calls can be chained.
 */
using valdaRia.Core.Application.Services;
using valdaRia.Core.Domain;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Bus;
using valdaRia.Domain.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace valdaRia.Core.Application.Configurations.DependencyInjection
{
    public static class ETaxSystemBootStrapper
    {
        public static IServiceCollection ConfigureValdaRiaCommonSystem(this IServiceCollection services)
        {
            // DI Register
            services.TryAddSingleton<IDateTimeService, DateTimeService>();
            // TryAdd keeps any registration already made for the interface, so a host that
            // registers first overrides these.
            services.TryAddSingleton<IEmailService, EmailService>();
            services.TryAddSingleton<ICacheManagementService, CacheManagementService>();

            #region Bus
            services.TryAddScoped<IMediatorHandler, InMemoryBus>();
            services.TryAddScoped<ISystemUser, SystemUser>();
            #endregion

            #region Application, Domain and Integration Events Handlers
            // The nested calls run innermost first: application services, domain events, commands,
            // then integration event handlers, each receiving the previous call's result.
            IntegrationEventsBootstrapper.AddEventBusEventHandler(
                DomainCommandsBootstrapper.AddCommonCommandsService(
                    DomainEventsBootStrapper.AddDomainEventsServices(
                        ApplicationBootStrapper.AddApplicationServices(services))));
            #endregion
            return services;
        }
    }
}
