/*
 * Contract for listing companies, either paged through a SyncfusionDataAdapterRequest or in full.
 * It also reads company summaries, manages a company's OpenApi client and its secrets, checks
 * whether a company code exists and reads platform settings.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyService
{
    Task<ListWithIndexOf<CompanyViewModel>> GetCompanies(SyncfusionDataAdapterRequest adapterRequest);
    Task<List<CompanyViewModel>> GetCompanies();
    Task<ListWithIndexOf<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaiesSummary(SyncfusionDataAdapterRequest adapterRequest);
    Task AddOpenApiClientSecretAsync(string companyCode, CompanyOpenApiClientSecretModel model);
    Task<List<CompanyOpenApiClientSecretModel>> GetOpenApiClientSecretsAsync(string companyCode);
    Task AddOpenApiClient(string companyCode);
    Task<bool> IsExistedCompanyByCode(string companyCode);
    Task<PlatFormSettingModel> GetPlatFormSettingAsync(string companyCode);
}
