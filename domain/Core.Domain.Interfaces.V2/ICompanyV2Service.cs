/*
 * Company operations for the API layer: paged and summary grids, creation, current-company lookup,
 * an Excel export returned as a stream, and two flag updates by company code. Most of them return
 * a ResponseMessage.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface ICompanyV2Service
{
    Task<ResponseMessage> GetCompanies(MuiDataGridQueryOption adapterRequest);
    Task<ResponseMessage> GetCompaniesSummary(MuiDataGridQueryOption adapterRequest, string keyword = "");
    Task<ResponseMessage> CreateCompanyAsync(CreateCompanyViewModel model, CancellationToken cancellationToken);
    Task<ResponseMessage> GetCurrentCompany(string companyCode, CancellationToken cancellationToken = default);
    Task<Stream> GetCompaniesXlsx(string companyCode, ReportQueryXlsx request);
    /// <summary>
    /// Unlike the repository method of the same name, this takes no hash key.
    /// </summary>
    Task<bool> UpdateCompanyForLineMessage(string companyCode);
    Task<bool> UpdateOnboardingCompletion(string companyCode);
}
