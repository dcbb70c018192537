namespace valdaRia.Core.Domain.Interfaces.V2;

public interface ICompanyV2Repository : IRepository<Company>
{
    Task<MuiDataGridResponse<CompanyViewModel>> GetAll(MuiDataGridQueryOption adapterRequest);
    Task<MuiDataGridResponse<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaniesSummary(MuiDataGridQueryOption adapterRequest, string keyword);
    Task<List<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaniesXlsx(string companyCode, ReportQueryXlsx request);
    // True when a company with this tax id or client reference exists.
    Task<bool> IsCompanyExist(string taxId, int? refClientId, CancellationToken cancellationToken);
    // The next free company code with the prefix (e.g. "GO00012") and its symbol.
    Task<(string CompanyCode, string CompanySymbol)> GetLastCompanyCode(string prefix, CancellationToken cancellationToken);
    Task<Company> AddCompanyAsync(Company company, CancellationToken cancellationToken);
    Task<Company> GetCompanyByCodeAsync(string companyCode, CancellationToken cancellationToken = default);
    Task<bool> IsCertificateExist(string companyCode, CancellationToken cancellationToken);
    Task<bool> UpdateCompanyForLineMessage(string companyCode, string hashKey);
    Task<bool> UpdateOnboardingCompletion(string companyCode);
}
