/*
 * Version-2 SMS delivery summaries: a MUI data grid page, or the full list for an xlsx report
 * request.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISmsDeliveryReportV2Repository : IRepository<SmsDeliveryReport>
{
    Task<MuiDataGridResponse<SmsDeliveryReportSummary>> GetSmsReportSummary(string companyCode, MuiDataGridQueryOption query);
    Task<List<SmsDeliveryReportSummary>> GetSmsReportSummaryXlsx(string companyCode, ReportQueryXlsx request);
}
