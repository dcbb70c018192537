/*
 * Version-2 report queries for a company. Tax reports, daily summaries, dated documents and daily
 * details come back as MUI data grid pages. Tax and daily summaries also have unpaged lists for
 * xlsx report requests.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IReportV2Repository
{
    Task<MuiDataGridResponse<ReportTaxViewModel>> GetReportTax(string companyCode, MuiDataGridQueryOption query);
    Task<List<ReportTaxViewModel>> GetTaxSummaryXlsL(string companyCode, ReportQueryXlsx request);
    Task<MuiDataGridResponse<ReportVatSummaryV2>> GetReportDailySummaries(string companyCode, MuiDataGridQueryOption query);
    Task<List<ReportVatSummaryV2>> GetDailySummaryXlsL(string companyCode, ReportQueryXlsx request);
    Task<MuiDataGridResponse<ReportJobTaskDaily>> GetReportDateDocuments(string companyCode, MuiDataGridQueryOption query);
    /// <summary>
    /// Unpaged rows for one product template on a single date, unlike the paged
    /// GetReportDateDocuments.
    /// </summary>
    Task<List<ReportJobTaskDaily>> GetProductDailyReportDateDocuments(string companyCode, string productCode, string templateNo, DateTime date);
    Task<MuiDataGridResponse<ReportJobTaskDaily>> GetReportDailyDetails(string companyCode, DateTime dateCycle, MuiDataGridQueryOption query);
}
