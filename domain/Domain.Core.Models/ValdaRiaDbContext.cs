using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

/// <summary>
/// The EF Core model of the e-tax-invoice database: one set per stored row type, keys and relations
/// as declared on the entities. The schema is created from this model (EnsureCreated).
/// </summary>
public class ValdaRiaDbContext : DbContext
{
    public ValdaRiaDbContext(DbContextOptions<ValdaRiaDbContext> options) : base(options)
    {
    }

    public DbSet<JobTask> JobTasks { get; set; }
    public DbSet<JobTaskDetail> JobTaskDetails { get; set; }
    public DbSet<JobTaskDetailItem> JobTaskDetailItems { get; set; }
    public DbSet<JobTaskDetailState> JobTaskDetailStates { get; set; }
    public DbSet<JobTaskDetailHistory> JobTaskDetailHistories { get; set; }
    public DbSet<JobTaskRequests> JobTaskRequests { get; set; }
    public DbSet<JobTaskDetailRequests> JobTaskDetailRequests { get; set; }
    public DbSet<RequestLog> RequestLogs { get; set; }
    public DbSet<RequestLogDetail> RequestLogDetails { get; set; }
    public DbSet<TemplateToken> TemplateTokens { get; set; }
    public DbSet<Status> Statuses { get; set; }
    public DbSet<Document> Documents { get; set; }
    public DbSet<EmailDeliveryReport> EmailDeliveryReports { get; set; }
    public DbSet<SmsDeliveryReport> SmsdeliveryReports { get; set; }
    public DbSet<RdDeliveryReport> RdDeliveryReports { get; set; }
    public DbSet<RunningNumberSetting> RunningNumberSettings { get; set; }
    public DbSet<FileImportHistory> FileImportHistories { get; set; }
    public DbSet<JobTaskDetailForRdDelivery> JobTaskDetailForRdDelivery { get; set; }

    public DbSet<Company> Companies { get; set; }
    public DbSet<CompanyProfile> CompanyProfiles { get; set; }
    public DbSet<CompanyCertificate> CompanyCertificates { get; set; }
    public DbSet<CompanyStorageProvider> CompanyStorageProviders { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<Language> Languages { get; set; }
    public DbSet<UserAuthorization> UserAuthorizations { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<ApiKey> ApiKeys { get; set; }
    public DbSet<Customer> Customers { get; set; }
    public DbSet<Configuration> Configurations { get; set; }
    public DbSet<MasterType> MasterTypes { get; set; }
    public DbSet<AppVersion> Versions { get; set; }
    public DbSet<Province> Provinces { get; set; }
    public DbSet<District> Districts { get; set; }
    public DbSet<SubDistrict> SubDistricts { get; set; }
    public DbSet<Post> Posts { get; set; }
    public DbSet<LineLiffAddress> LineLiffAddresses { get; set; }
    public DbSet<EmailTemplate> EmailTemplates { get; set; }
    public DbSet<EmailTemplateContent> EmailTemplateContents { get; set; }
    public DbSet<EmailTemplateSetting> EmailTemplateSettings { get; set; }
    public DbSet<PdfTemplate> PdfTemplates { get; set; }
    public DbSet<PdfTemplateContent> PdfTemplateContents { get; set; }
    public DbSet<PdfTemplateSetting> PdfTemplateSettings { get; set; }
    public DbSet<D365IntegrationScenario> D365IntegrationScenarios { get; set; }
    public DbSet<RdProfile> RdProfiles { get; set; }
    public DbSet<TraderRegistration> TraderRegistrations { get; set; }
    public DbSet<Subscription> Subscriptions { get; set; }
    public DbSet<SubscriptionDetail> SubscriptionDetails { get; set; }
    public DbSet<SubscriptionDetailItems> SubscriptionDetailItems { get; set; }
    public DbSet<TransactionCalculateHistories> TransactionCalculateHistories { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Configuration rows the program reads, shipped with the schema (local addresses).
        modelBuilder.Entity<Configuration>().HasData(
            new Configuration { ConfigurationId = (int)ConfigType.WebApiUrl, Value = "http://127.0.0.1:5000", Description = "Web API base URL" },
            new Configuration { ConfigurationId = (int)ConfigType.WebUrl, Value = "http://127.0.0.1:3000", Description = "Web site base URL" });
    }
}
