namespace valdaRia.Core.Domain.Models;

// Bound from the "AppSettings" section of appsettings.json.
public class AppSettings
{
    // Folder of the mail/report templates (valdaria.html, email and alert templates, xlsx/csv).
    public string TemplatePath { get; set; }

    // Format of a company profile image path: {0} = application folder, {1} = file name.
    public string CompanyProfileImagePath { get; set; }

    // Folders under a company's BasePath that hold the generated files of one day:
    // <BasePath>/<OutboxFolder>/<DailyFolder>/<yyyyMMdd>/PDF|XML (same layout as the R2 storage).
    public string OutboxFolder { get; set; } = "OutBox";
    public string DailyFolder { get; set; } = "Daily";

    public string ClientPortalApiKey { get; set; }
    public string GofiveCoreIntegrationApiKey { get; set; }
    public string SolrabexCoreIntegrationApiKey { get; set; }

    // Token endpoint and client credentials of the sign-in service (client_credentials grant).
    public string AddressGetToken { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }

    public string PortalUrl { get; set; }

    public int DayOfEmailReDelivery { get; set; }

    // Passphrase of EncryptionHelper (PDF passwords, webhook client state).
    public string EncryptionKey { get; set; }

    // SMS template and sender given to a new product.
    public SmsDeliveryTemplateSettings DefaultSmsDeliveryTemplate { get; set; } = new SmsDeliveryTemplateSettings();

    // The folder of one day's files of a company, e.g. CreatePath("/data/C001", "20240131") ->
    // "/data/C001/OutBox/Daily/20240131".
    public string CreatePath(string basePath, string dateFolder)
    {
        return Path.Combine(basePath ?? string.Empty, OutboxFolder ?? string.Empty, DailyFolder ?? string.Empty, dateFolder ?? string.Empty);
    }
}
