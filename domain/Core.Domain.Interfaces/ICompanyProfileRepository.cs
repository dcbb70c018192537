namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyProfileRepository : IRepository<CompanyProfile>
{
    Task<CompanyProfile> GetByBranchNo(string taxId, string branchNo);
    // Profiles whose TenantId is the given company GuId.
    Task<List<CompanyProfile>> GetByGuidAsync(Guid guId);
    Task<List<CompanyProfile>> GetByMainCompanyGuid(Guid mainCompanyGuid);
    Task<int> GetCompanyProfileCountByMainCompanyGuid(Guid mainCompanyGuid);
    Task<List<CompanyProfile>> GetCompanyProfileByGuidAsync(Guid guId, bool isTracking);
    Task<List<CompanyProfile>> GetByCompanyCode(string companyCode);
    Task<CompanyProfile> GetByCompanyProfileId(int companyProfileId);
    Task<List<CompanyProfile>> GetByTaxId(string taxId);
    // The first profile with this tax id, or null.
    Task<CompanyProfile> GetbyTaxId(string taxId);
    Task<List<CompanyProfile>> GetProfilesByTenantAndTaxId(Guid tenantId, string taxId);
    Task<CompanyProfile> GetProfileByTenantAndTaxId(Guid tenantId, string taxId);
    Task<List<CompanyProfile>> GetCompanyProfilesByTenantIdAndTaxIdAsync(Guid tenantId, string taxId, bool isTracking);
    Task<List<CompanyProfile>> GetCompanyProfilesByCompanyCodeAsync(string companyCode);
    Task<CompanyProfile> GetCompanyProfileByCompanyCodeAsync(string companyCode, bool isTracking);
    // Profiles of every company under the tenant of the given main company code.
    Task<List<CompanyProfile>> GetCompanyProfilesByMainCompanyCodeAsync(string mainCompanyCode, bool isTracking);
    Task<CompanyProfile> GetCompanyByCodeAndTantIdAsync(Guid tenantId, string companyCode);
    Task<bool> IsExistsByTenantId(Guid tenantId);
    // Creates the profile from the view model; createdBy is recorded as the creating user.
    Task<CompanyProfile> AddProfile(CompanyProfileViewModel profile, string createdBy);
    Task<CompanyProfile> UpdateProfile(CompanyProfileViewModel profile, string modifiedBy);
    // Sets LineLiff on the profile with this code; returns the updated profile, or null.
    Task<CompanyProfile> UpdateLineLiff(string companyCode, string lineLiff);
    Task SetCerRequestStatus(int companyProfileId, bool isRequested);
    // Profiles with a custom e-mail domain enabled.
    Task<List<CompanyProfile>> GetProfileCustomDomainAsync();
    Task UpdateCustomDomainAsync(string modifiedBy, int companyProfileId, string customDomain, string customSenderName, bool isEnabled);
    // Next date the documents are sent to RD automatically under the profile's auto-send settings.
    DateTime? GetDateAutoSendRD(DateTime now, DateTime dateDocument, CompanyProfile companyProfile, int defaultDay);
}
