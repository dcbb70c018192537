/*
 * Version-2 transfer delivery reports of a company. They come as MUI grid pages in two row shapes,
 * or as the full V2 list for an xlsx request, which accepts cancellation.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransferV2Repository
{
    Task<MuiDataGridResponse<TransferDeliveryReport>> GetTransferReports(string companyCode, MuiDataGridQueryOption query);
    Task<MuiDataGridResponse<TransferDeliveryReportV2>> GetTransferReportsV2(string companyCode, MuiDataGridQueryOption query);
    Task<List<TransferDeliveryReportV2>> GetTransferReportSummaryXlsx(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken);
}
