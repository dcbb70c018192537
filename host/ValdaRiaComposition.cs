using EventBus.RabbitMQ;
using Exceptionless;
using Gofive.RabbitMail.Client;
using IdentityServer.Client;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using valdaRia.Core.Application.AutoMapper;
using valdaRia.Core.Application.Configurations;
using valdaRia.Core.Application.Configurations.DependencyInjection;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Models;
using valdaRia.Core.Application.Services;
using valdaRia.Core.Application.Settings;
using valdaRia.Delivery.Application.Services;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Delivery.Domain.Interfaces.SolrabexCore;
using valdaRia.Delivery.Domain.Interfaces.Venio;
using valdaRia.Stubs.Services.Delivery;
using valdaRia.Stubs.Services.Storage;
using ZonedDateTime;

namespace valdaRia.Host;

/// <summary>
/// The one composition the start, the tests and the README example share: the application's own
/// bootstrapper, the data layer, mapping, MediatR, settings, HTTP clients and the stand-ins.
/// </summary>
public static class ValdaRiaComposition
{
    public static IServiceCollection ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // DateTime values of every Kind are stored as given (SQL Server behaviour).
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        services.AddLogging();
        services.AddSingleton(configuration);
        services.ConfigureValdaRiaCommonSystem();
        services.AddValdaRiaData(configuration.GetConnectionString("ValdaRia"));

        services.AddAutoMapper(cfg => cfg.AddProfiles(CommonAutoMapperConfiguration.RegisterMappings(configuration)));
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblyContaining<ValdaRiaDbContext>());

        services.Configure<AppSettings>(configuration.GetSection("AppSettings"));
        services.Configure<MailNotificationConfiguration>(configuration.GetSection("MailNotificationConfiguration"));
        services.Configure<ShopeeSettings>(configuration.GetSection("ShopeeSettings"));
        services.Configure<LazadaSettings>(configuration.GetSection("LazadaSettings"));

        // Every named client the code creates, with its base address from the "HttpClients" section.
        foreach (var client in configuration.GetSection("HttpClients").GetChildren())
        {
            services.AddHttpClient(client.Key, c => c.BaseAddress = new Uri(client.Value));
        }

        services.AddHttpContextAccessor();
        services.AddMemoryCache();

        var mail = configuration.GetSection("MailNotificationConfiguration").Get<MailNotificationConfiguration>();
        services.AddRabbitMailClient(mail.Endpoint, mail.ApiKey);
        services.AddRabbitMqEventBus(configuration.GetSection("EventBus"));
        services.AddSingleton<IIdentityServerClient, InMemoryIdentityServerClient>();

        // Own services with no other home, and the stand-ins for outside services (stubs/Services).
        services.Configure<StorageSettings>(configuration.GetSection("StorageSettings"));
        services.Configure<DocOneSettings>(configuration.GetSection("DocOneSettings"));
        services.Configure<CpaSettings>(configuration.GetSection("CpaSettings"));
        services.AddScoped<IFileService, FileService>();
        services.AddScoped<ILogoService, LogoService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddScoped<ICpaSettingService, CpaSettingService>();
        services.AddScoped<IStorageProviderFactory, StorageProviderFactory>();
        services.AddScoped<IDocOneService, DocOneService>();
        services.AddScoped<IVenioService, VenioService>();
        services.AddScoped<ISolrabexCoreService, SolrabexCoreService>();
        services.AddScoped<IXmlService, XmlService>();
        return services;
    }

    /// <summary>
    /// What the start does before it consumes: settings the static helpers read, the profile-image
    /// folder, the schema, and every registered startup task.
    /// </summary>
    public static async Task StartAsync(IServiceProvider provider)
    {
        var configuration = provider.GetRequiredService<IConfiguration>();
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        ExceptionlessClient.Logger = loggerFactory.CreateLogger("Exceptionless");
        ZonedDateTimeHelper.TimeZoneId = configuration["TimeZoneId"] ?? ZonedDateTimeHelper.TimeZoneId;
        EncryptionHelper.Configure(configuration["AppSettings:EncryptionKey"]);

        // The company image folder that the profile services search (AppSettings:CompanyProfileImagePath).
        Directory.CreateDirectory(Path.GetDirectoryName(string.Format(configuration["AppSettings:CompanyProfileImagePath"], Directory.GetCurrentDirectory(), "*")));

        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>().Database.EnsureCreatedAsync();
        }

        foreach (var task in provider.GetServices<IRunOnServiceStartup>())
        {
            await task.RunAsync();
        }

        // RunAsync leaves out the generator subscriptions: they are set up where invoked explicitly.
        foreach (var startup in provider.GetServices<IRunOnServiceStartup>().OfType<CoreRunOnServiceStartup>())
        {
            await startup.ConfigureGenerateDocuEventBus();
        }

        loggerFactory.CreateLogger("valdaRia").LogInformation("valdaRia is running");
    }
}
