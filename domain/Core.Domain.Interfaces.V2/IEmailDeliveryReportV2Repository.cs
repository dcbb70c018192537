/*
 * Email delivery report data access on top of the generic repository: a paged summary grid, the
 * summary as a list for an Excel report query, and reading and writing a company's custom email
 * domain setting.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IEmailDeliveryReportV2Repository : IRepository<EmailDeliveryReport>
{
    Task<MuiDataGridResponse<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest);
    Task<List<EmailDeliveryReportSummary>> GetEmailReportSummaryXlsx(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken);
    Task<bool> UpdateCustomEmailDomain(CreateCustomEmailModel model, string companyCode);
    Task<CreateCustomEmailModel> GetSettingByCompanyCode(string companyCode);
}
