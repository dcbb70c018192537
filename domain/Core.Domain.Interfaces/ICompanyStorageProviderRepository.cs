/*
 * Repository contract that reads a company's storage provider by company code and creates one.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyStorageProviderRepository : IRepository<CompanyStorageProvider>
{
    Task<CompanyStorageProvider> GetByCompanyCodeAsync(string companyCode);
    Task CreateAsync(CompanyStorageProvider companyStorageProvider, CancellationToken cancellationToken);
}
