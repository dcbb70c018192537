/*
 * Registers the application's services with the Microsoft dependency-injection container, mapping
 * each interface to the implementation that consumers receive through constructor injection. Most
 * use AddScoped, which gives one instance per scope that every consumer in that scope shares. The
 * exceptions are the named "ebXML" HttpClient, which consumers get through
 * IHttpClientFactory.CreateClient("ebXML"), and the NodeJS services. A singleton NodeJsonService
 * is registered after AddNodeJS, so as the last IJsonService registration it is the one resolved,
 * and IRunOnServiceStartup is transient. One repository, ISubscriptionV2Repository, is also
 * registered here beside the services.
 */
using System.Web;
using AutoMapper;
using valdaRia.Core.Application.Services;
using valdaRia.Core.Data.Repository;
using valdaRia.Core.Domain.Interfaces;
using Jering.Javascript.NodeJS;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using valdaRia.Core.Application.Services.V2;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Delivery.Application.Services;
using valdaRia.Delivery.Domain.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace valdaRia.Core.Application.Configurations;

/// <summary>
/// Static holder for the AddApplicationServices extension method; it keeps no state.
/// </summary>
public static class ApplicationBootStrapper
{
    

    /// <summary>
    /// Uses plain Add calls rather than TryAdd, so calling this twice adds duplicate descriptors; a
    /// consumer asking for one instance then gets the last registration, while an IEnumerable
    /// request gets every copy.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        
        // Scoped means each service is created once per scope and then reused, so two services in
        // the same scope that both depend on, say, IUserService share one UserService.
        services.AddScoped<IDeliveryService, DeliveryService>();
        services.AddScoped<IJobTaskDetailService, JobTaskDetailService>();
        services.AddScoped<IJobTaskService, JobTaskService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<IReportService, ReportService>();
        services.AddScoped<ITransferService, TransferService>();
        services.AddScoped<IUserAuthorizationService, UserAuthorizationService>();
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<ICoreUserService, CoreUserService>();
        services.AddScoped<IRequestLogService, RequestLogService>();
        services.AddScoped<ICompanyService, CompanyService>();
        services.AddScoped<IEmailDeliveryReportService, EmailDeliveryReportService>();
        services.AddScoped<ISmsDeliveryReportService, SmsDeliveryReportService>();
        services.AddScoped<IUserPermissionService, UserPermissionService>();
        
        services.AddScoped<ICompanyProfileService, CompanyProfileService>();
        services.AddScoped<IIdentityServerService, IdentityServerService>();
        services.AddScoped<IConfigurationService, ConfigurationService>();
        // V1 and V2 interfaces such as IReportService and IReportV2Service are distinct service
        // types, so both implementations stay registered and each consumer gets the version its
        // constructor names.
        services.AddScoped<IReportV2Service, ReportV2Service>();
        
        services.AddScoped<IJobTaskV2Service, JobTaskV2Service>();
        services.AddScoped<ITransactionService, TransactionService>();
        
        services.AddScoped<IEmailDeliveryReportV2Service, EmailDeliveryReportV2Service>();
        services.AddScoped<ISmsDeliveryReportV2Service, SmsDeliveryReportV2Service>();
        services.AddScoped<ITransferV2Service, TransferV2Service>();
        services.AddScoped<ICompanyV2Service, CompanyV2Service>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IFileUploadService, FileUploadService>();
        // The implementation carries a V1 suffix while the interface does not, so code asking for
        // IFileDownloadService receives FileDownloadV1Service.
        services.AddScoped<IFileDownloadService, FileDownloadV1Service>();
    
        services.AddScoped<ITraderRegistrationsV2Service, TraderRegistrationsV2Service>();
        services.AddScoped<IAddressV2Service, AddressV2Service>();
        services.AddScoped<ILineLiffAddressService, LineLiffAddressService>();
        services.AddScoped<ICompanyCertificateV2Service, CompanyCertificateV2Service>();
        services.AddScoped<ICoinService, CoinService>();
        services.AddScoped<IDashboardService, DashboardService>();
        
        // Integration Scenario Service
        services.AddScoped<ID365IntegrationScenarioService, D365IntegrationScenarioService>();
        
        // FlowAccount Integration Service
        services.AddScoped<IFlowAccountIntegrationService, FlowAccountIntegrationService>();
        
        // EventConsumer hub
        services.AddScoped<IEventConsumerService, EventConsumerService>();
        
        // MS teams 
        services.AddScoped<IMsTeamNotificationService, MsTeamNotificationService>();
        
        // NodeService
        services.AddScoped<INodeServices, NodeServicesImp>();
        
        // Api Key
        services.AddScoped<IApiKeyService, ApiKeyService>();
        
        // File Import History
        services.AddScoped<IFileImportHistoryService, FileImportHistoryService>();
        
        // Create a named HttpClient for ebXML operations
        services.AddHttpClient("ebXML");
        
        // Add NodeJS-related services
        services.AddNodeJS();

        // Override IJsonService with NodeJsonService
        services.AddSingleton<IJsonService, NodeJsonService>();
        
        // v2 Basic
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IJobTaskRequestsService, JobTaskRequestsService>();
        
        // Tone
        services.AddScoped<IETaxGoToneService, ValdaRiaToneService>();

        
        services.AddScoped<IRdResponseService, RdResponseService>();

        services.AddScoped<IJobTaskDetailHistoryService, JobTaskDetailHistoryService>();
        services.AddScoped<ILoggingService, LoggingService>();
        services.AddScoped<IClientPortalService, ClientPortalService>();
        services.AddScoped<ITransactionCalculateHistoryService, TransactionCalculateHistoryService>();
        // Transient, so every resolution constructs a new CoreRunOnServiceStartup; its RunAsync
        // subscribes the event-bus queues whose handler interfaces AddEventBusEventHandler
        // registers.
        services.AddTransient<IRunOnServiceStartup, CoreRunOnServiceStartup>();
        services.AddScoped<IEmailTemplateService, EmailTemplateService>();
        services.AddScoped<IEmailTemplateResolutionService, EmailTemplateResolutionService>();
        services.AddScoped<IPdfTemplateService, PdfTemplateService>();
        services.AddScoped<IVersionService, VersionService>();
        
        services.AddScoped<IRunningNumberSettingService, RunningNumberSettingService>();
        
        // Shopee Services
        services.AddScoped<IShopeeService, ShopeeService>();
        
        // Lazada Services
        services.AddScoped<ILazadaService, LazadaService>();
        
        // Cloudflare Services
        services.AddScoped<ICloudFlareService, CloudFlareService>();
        
        // Dashboard V2 Services
        services.AddScoped<IDashboardV2Service, DashboardV2Service>();
        
        // BOF File Import V2 Service
        services.AddScoped<IBofTransactionV2Service, BofTransactionV2Service>();
        
        // Transaction V2 Service
        services.AddScoped<ITransactionV2Service, TransactionV2Service>();
        
        // Subscription V2 Service
        services.AddScoped<ISubscriptionV2Service, SubscriptionV2Service>();
        
        // Subscription V2 Repository
        services.AddScoped<ISubscriptionV2Repository, SubscriptionV2Repository>();
        
        
        // Returns the same collection it received, so this call can be chained with
        // AddCommonCommandsService and the other bootstrapper extensions.
        return services;
    }
}
