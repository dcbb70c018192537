/*
 * Dashboard figures for one company over a date range given as strings: document, SMS and email
 * counts, RD status counts and document creation errors. Company details take no company or range.
 * Every call accepts a cancellation token.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IDashboardV2Service
{
    Task<DashboardDocumentCountDto> GetDocumentCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
    Task<DashboardCountDto> GetSmsCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
    Task<DashboardCountDto> GetEmailCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
    Task<DashboardRdStatusDto> GetRdStatusCount(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
    Task<List<DashboardErrDocumentDto>> GetCreateDocumentError(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
    Task<List<CompanyDetailsDto>> GetCompanyDetailsAsync(CancellationToken cancellationToken);
}
