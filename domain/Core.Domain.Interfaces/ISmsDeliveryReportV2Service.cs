/*
 * Returns SMS summaries as a ResponseMessage for grids, or as a stream for export.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ISmsDeliveryReportV2Service
{
    Task<ResponseMessage> GetSmsReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest);
    Task<Stream> GetSmsSummaryXlsL(string companyCode, ReportQueryXlsx request);
}
