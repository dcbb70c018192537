namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyRepository : IRepository<Company>
{
    Task<Company> GetByCompanyCode(string companyCode);
    Task<Company> GetByGuid(Guid guId);
    Task<Company> GetByRefClientId(int? refClientId);
    Task<Guid> GetGuidByCompanyCode(string companyCode);
    // Companies whose TenantId is the given tenant.
    Task<List<Company>> GetCompanyByTenantId(Guid? tenantId);
    // The oldest date still shown, from the company's DayOfRecordDisplay.
    Task<DateTime> GetDayRecordDisplayLimitAsync(string companyCode);
    Task<ListWithIndexOf<CompanyViewModel>> GetAll(SyncfusionDataAdapterRequest adapterRequest);
    Task<List<CompanyViewModel>> GetActiveCompanyAsync();
    Task<ListWithIndexOf<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaiesSummary(SyncfusionDataAdapterRequest adapterRequest);
    Task AddCompany(CreateUpdateCompanyViewModel company, string createdBy);
    // Adds the company's "System" user when missing; the caller saves.
    Task CreateSystemuser(Company company, bool isActive);
}
