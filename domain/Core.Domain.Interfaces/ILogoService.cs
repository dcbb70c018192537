/*
 * Returns a company profile's logo, asynchronously, as a Base64 string.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ILogoService
{
    Task<string> GetLogoBase64ByCompanyProfile(CompanyProfileViewModel companyProfile);
}
