/*
 * Builds an IStorageProvider for a company, either from a prefix or as a CloudFlare provider for a
 * folder.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IStorageProviderFactory
{
    Task<IStorageProvider> CreateStorageProviderAsync(valdaRia.Domain.Core.Models.Company company, string prefix);
    Task<IStorageProvider> CreateCloudFlareStorageProviderAsync(valdaRia.Domain.Core.Models.Company company, string folder);
}
