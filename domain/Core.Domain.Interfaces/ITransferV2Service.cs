/*
 * Service form of the version-2 transfer reports. It returns two grid result shapes and, through
 * GetEmailSummaryXlsL, an xlsx report stream whose cancellation token is optional.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransferV2Service
{
    Task<MuiDataGridResponse<TransferDeliveryReport>> GetTransferReports(string companyCode, MuiDataGridQueryOption queryOption);
    Task<MuiDataGridResponse<TransferDeliveryReportV2>> GetTransferReportsV2(string companyCode, MuiDataGridQueryOption queryOption);
    Task<Stream> GetEmailSummaryXlsL(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken = default);
}
