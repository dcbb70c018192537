/*
 * Email delivery reporting and custom email domain management for a company. It covers report
 * summaries as a grid or filtered by an optional date limit, managing and checking DNS records,
 * creating custom email and its settings, sending mail to a customer, and an Excel export returned
 * as a stream.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IEmailDeliveryReportV2Service
{
    Task<ResponseMessage> GetEmailReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest);
    Task<ResponseMessage> GetEmailReportSummaryByCompanyCode(string companyCode, DateTime? dateLimit, CancellationToken cancellationToken);
    Task<ResponseMessage> ManageDnsCustomRecordsAsync(int companyProfileId, string emailDomain);
    /// <summary>
    /// Takes no company and returns no result.
    /// </summary>
    Task CheckDnsCustomRecordsAsync();
    /// <summary>
    /// This overload is keyed by profile id; emailDomain and profile are optional and default to
    /// null.
    /// </summary>
    Task<ResponseMessage> GetDnsCustomRecordsAsync(int companyProfileId, string emailDomain = null, CompanyProfile profile = null);
    Task<ResponseMessage> GetDnsCustomRecordsAsync(string companyCode, string emailDomain);
    Task<ResponseMessage> CreateCustomEmail(CreateCustomEmailModel customEmail, string companyCode);
    Task<ResponseMessage> GetSettingByCompanyCode(string companyCode);
    Task<ResponseMessage> SendMailToCustomer(List<EmailDeliveryReportViewModel> datas, string companyCode, string emailAlert, CancellationToken cancellationToken);
    Task<Stream> GetEmailSummaryXlsL(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken = default);
}
