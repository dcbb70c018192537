/*
 * Registers each stored row type as a DbSet and seeds the fixed reference rows in OnModelCreating.
 * The database provider and connection come in through the constructor options, so this class
 * never picks a database itself. Configuration, MasterType, Document, Status and Language rows are
 * seeded. Their keys come from enum casts (ConfigType, DefaultConfig and the status enums) and
 * from array positions, and the document names come from DocumentTypeHelper. Changing any of those
 * sources changes the seed data the model carries.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

/// <summary>
/// The EF Core model of the e-tax-invoice database: one set per stored row type, keys and relations
/// as declared on the entities. The schema is created from this model (EnsureCreated).
/// </summary>
public class ValdaRiaDbContext : DbContext
{
    /// <summary>
    /// The typed options parameter ties the constructor to options built for this context type
    /// only.
    /// </summary>
    public ValdaRiaDbContext(DbContextOptions<ValdaRiaDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// By EF Core convention each set's property name becomes its table name unless a mapping on
    /// the entity overrides it. Renaming a property here therefore renames the table the model
    /// expects.
    /// </summary>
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
    /// <summary>
    /// The lower-case d carries into the default table name, SmsdeliveryReports.
    /// </summary>
    public DbSet<SmsDeliveryReport> SmsdeliveryReports { get; set; }
    public DbSet<RdDeliveryReport> RdDeliveryReports { get; set; }
    public DbSet<RunningNumberSetting> RunningNumberSettings { get; set; }
    public DbSet<FileImportHistory> FileImportHistories { get; set; }
    /// <summary>
    /// Singular, unlike most set names, so the default table name is singular too.
    /// </summary>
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
    /// <summary>
    /// The set is named Versions while the class is AppVersion; the default table name follows the
    /// set.
    /// </summary>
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

    /// <summary>
    /// HasData rows are part of the model, and EnsureCreated inserts them when it creates the
    /// database. Every seeded row must carry its key value explicitly, so each seed below supplies
    /// its ids or codes rather than relying on generated ones.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Base setup runs first. The Configuration seed that follows takes each ConfigurationId
        // from a ConfigType cast, so the enum's numbers are the stored ids, and renumbering a
        // member moves its row.
        base.OnModelCreating(modelBuilder);

        // Rows the program reads by a fixed id or code and no job writes, shipped with the schema
        // (local addresses).
        modelBuilder.Entity<Configuration>().HasData(
            new Configuration { ConfigurationId = (int)ConfigType.WebApiUrl, Value = "http://127.0.0.1:5000", Description = "Web API base URL" },
            new Configuration { ConfigurationId = (int)ConfigType.WebUrl, Value = "http://127.0.0.1:3000", Description = "Web site base URL" },
            new Configuration { ConfigurationId = (int)ConfigType.WebhookNotificationURL, Value = "http://127.0.0.1:5000/webhook/d365", Description = "Business Central webhook notification URL" },
            new Configuration { ConfigurationId = (int)ConfigType.MsTeam_CompanyCert, Value = "alerts@localhost", Description = "Company certificate alert mailbox" },
            new Configuration { ConfigurationId = (int)ConfigType.EmailCustomerUploadPP20ValdaRiaTestLab, Value = "alerts@localhost", Description = "PP20 upload alert mailbox" },
            new Configuration { ConfigurationId = (int)ConfigType.BackgroundServiceApiEndPoint, Value = "http://127.0.0.1:5080/backgroundjobs", Description = "Background job service (stand-in server)" });

        // Defaults of a new company (MasterTypeId = DefaultConfig): folders under the program's directory,
        // the fallbacks CompanyV2Service uses for slot and zip size, and valdaRia's own certificate.
        string[] defaults = ["storage/companies", "storage/input", "storage/output", "0 5 * * *", "{{Name}}", "1", "2", "valdaRia"];
        // Array position gives both key and code: position i becomes MasterTypeId i + 1, and Code
        // is the name of DefaultConfig member i + 1. For example, "storage/companies" at i = 0
        // gets id 1, and "valdaRia" at i = 6 gets id 7. Inserting or reordering entries shifts
        // every later id and code. A position with no matching DefaultConfig member gets the bare
        // number as its Code, since Enum.ToString returns digits for undefined values.
        modelBuilder.Entity<MasterType>().HasData(defaults.Select((value, i) =>
            new MasterType { MasterTypeId = i + 1, Code = ((DefaultConfig)(i + 1)).ToString(), Value = value, IsActive = true }));

        // The document types the code names, with the names of DocumentTypeHelper.
        string[] documentCodes = ["380", "388", "80", "81", "T01", "T02", "T03", "T04", "T05", "T06"];
        // DocumentTypeHelper computes the symbol and both names while the model is built. Any
        // change to what it returns for one of these codes changes the seeded Document row.
        modelBuilder.Entity<Document>().HasData(documentCodes.Select(code => new Document
        {
            DocumentCode = code,
            DocumentSymbol = DocumentTypeHelper.GetInitialDocumentNameByType(code),
            DocumentNameTh = DocumentTypeHelper.GetThaiDocumentNameByType(code),
            DocumentNameEn = DocumentTypeHelper.GetDocumentNameByType(code),
        }));

        // The status ids the code compares against; the failure ids the dashboards count but name
        // nowhere are "Failed".
        (int Id, string Name)[] statuses =
        [
            ((int)JobStatus.Start, "Start"), ((int)JobStatus.DataValid, "Data Valid"), ((int)JobRequestStatus.New, "New Request"),
            ((int)DeliveryStatus.QueuedAtEmailProvider, "Queued"), (2003, "SMS Queued"),
            ((int)TransferRdStatus.Waiting, "Waiting for RD"), ((int)TransferRdStatus.Acknowledged, "RD Acknowledged"),
            ((int)TransferRdStatus.Accepted, "RD Accepted"), ((int)TransferRdStatus.Rejected, "RD Rejected"),
            ((int)TransferRdStatus.ReProcess, "RD Reprocess"), ((int)TransferRdStatus.Failed, "RD Failed"), ((int)TransferRdStatus.Skip, "RD Skipped"),
            ((int)JobStatus.RejectedByRd, "Rejected by RD"), (9101, "Failed"), (9102, "Failed"), (9103, "Failed"), (9104, "Failed"),
            (9105, "Failed"), (9106, "Failed"), (9107, "Failed"), (9201, "Failed"), ((int)DeliveryStatus.Failed, "Email Failed"),
            (9203, "SMS Failed"), (9204, "Failed"), (9401, "Failed"), ((int)JobStatus.Canceled, "Canceled"), ((int)JobStatus.Success, "Success"),
        ];
        // Each tuple becomes one Status row. Ids cast from JobStatus, JobRequestStatus,
        // DeliveryStatus and TransferRdStatus follow those enums, while literals such as 2003 or
        // 9101 stay fixed however the enums change. Two tuples with the same id would produce two
        // rows sharing one StatusId.
        modelBuilder.Entity<Status>().HasData(statuses.Select(s => new Status { StatusId = s.Id, StatusName = s.Name }));

        // The languages the code names: CoreUserService maps "th-TH" to 3 and any other to 1.
        modelBuilder.Entity<Language>().HasData(
            new Language { LanguageId = 1, UniqueCode = "en-GB", LanguageName = "English" },
            new Language { LanguageId = 3, UniqueCode = "th-TH", LanguageName = "Thai" });
    }
}
