/*
 * Contract for reading and changing company profiles, including their LineLiff values, CER
 * requests, custom-domain add-on checks and next automatic RD send dates. A JsonPatchDocument can
 * update a profile by company code, which is why the JsonPatch namespace is imported.
 */
using Microsoft.AspNetCore.JsonPatch;

namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyProfileService
{
    Task<List<CompanyProfileViewModel>> GetAllCompanyProfile();
    Task<CompanyProfileViewModel> GetCompanyProfileByTaxIdAsync(string taxId);
    Task<int> AddProfile(CompanyProfileViewModel profileData);
    Task<CompanyProfileViewModel> GetCompanyProfileByLineLiff(string lineLiff);
    Task<CompanyProfile> AddLineLiff(string companyCode, string lineLiff);
    /// <summary>
    /// Takes both the old and the new LineLiff, so the caller must know the value it replaces.
    /// </summary>
    Task<CompanyProfile> UpdateLineLiff(string companyCode, string oldLineLiff, string newLineLiff);
    Task<bool> DeleteLineLiff(string companyCode, string lineLiffToRemove);
    Task<object> UpdateFirstCompanyLiff(string lineLiff);
    Task<CompanyProfileViewModel> GetCompanyProfileByGuId(Guid guId);
    Task<int> UpdateProfile(CompanyProfileViewModel profileData);
    Task<CompanyProfileViewModel> GetProfileById(int id);
    Task<List<CompanyProfileViewModel>> GetAllBranchProfilesById(int id);
    /// <summary>
    /// When omitted, includeParent defaults to true.
    /// </summary>
    Task<List<CompanyProfileViewModel>> GetAllChildProfiles(bool includeParent = true);
    Task<bool> CERRequest(string taxId);
    Task CheckCustomDomainAddonAsync();
    Task<List<CompanyProfileRdDate>> GetNextDateAutoSendRD(string companyCode);
    Task<CompanyProfileViewModel> GetCompanyProfileAsync(Guid tantId, string companyCode);
    /// <summary>
    /// Returns a message paired with a success flag, so the caller must check isSucceed.
    /// </summary>
    Task<(string message, bool isSucceed)> PatchCompanyProfilAsync(JsonPatchDocument<CompanyProfileForPatchDto> patchDoc, string companyCode);
    /// <summary>
    /// The new value arrives as an UpdateLiffRequest and not as a plain string, unlike
    /// UpdateLineLiff.
    /// </summary>
    Task<object> UpdateLineLiffByCompanyCode(string companyCode, UpdateLiffRequest lineLiff);
}
