/*
 * Fetches the file info for one document, keyed by e-tax number, document number and company code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICloudFlareService
{
    Task<CloudFlareFileInfo> GetCloudFlareFile(string eTaxNo, string documentNo, string companyCode);
}
