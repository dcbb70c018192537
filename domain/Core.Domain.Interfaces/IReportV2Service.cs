/*
 * Version-2 reporting service. It wraps grid queries for VAT summaries, daily summaries, dated
 * documents and daily details in ResponseMessage envelopes. It exports tax and daily summaries as
 * streams, rebuilds a job's report data by eTax number, and builds a downloadable report over a
 * date range with optional filters.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IReportV2Service
{
    Task<ResponseMessage> GetReportVatSummaries(string companyCode, MuiDataGridQueryOption query);
    Task<ResponseMessage> GetReportDailySummaries(string companyCode, MuiDataGridQueryOption query);
    Task<ResponseMessage> GetReportDateDocuments(string companyCode, MuiDataGridQueryOption query);
    /// <summary>
    /// The date arrives here as a string, while the matching repository method takes a DateTime.
    /// </summary>
    Task<ResponseMessage> GetProductDailyReportDateDocuments(string companyCode, string productCode, string templateNo, string date);
    Task<ResponseMessage> GetReportDailyDetails(string companyCode, DateTime dateCycle, MuiDataGridQueryOption query);
    Task<Stream> GetDailySummaryXlsL(string companyCode, ReportQueryXlsx request);
    Task<Stream> GetTaxSummaryXlsL(string companyCode, ReportQueryXlsx request);
    Task UpdateReportDateDocumentByETaxNo(string companyCode, string eTaxNo);
    /// <summary>
    /// The product code, document filter and template number default to null, so only the company
    /// and date range are required.
    /// </summary>
    Task<FileResult> GetReportAsync(string companyCode, DateTime dateStart, DateTime dateEnd, List<string> productCodes = null, List<string> documentFilter = null, string templateNo = null);
    /// <summary>
    /// Takes the Company model itself rather than a company code. The product, document type and
    /// template filters are optional.
    /// </summary>
    Task<List<ReportDto>> GetReportDataAsync(valdaRia.Domain.Core.Models.Company company, DateTime dateStart, DateTime dateEnd, List<string> productCodes = null, List<string> documentTypes = null, string templateNo = null);
    /// <summary>
    /// A synchronous step that turns prepared ReportDto rows into an xlsx stream.
    /// </summary>
    Stream CreateReportXlsx(List<ReportDto> reports);
}
