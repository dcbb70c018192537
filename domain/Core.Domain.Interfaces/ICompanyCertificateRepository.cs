/*
 * Repository contract for company certificate rows. It adds rows, reads them by batch id or as the
 * active batch of a company and tax id, and marks them inactive, paid or cancelled in bulk. The
 * bulk updates by company code report their outcome as a bool.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICompanyCertificateRepository : IRepository<CompanyCertificate>
{
    Task SetInActiveAllByTaxIdAsync(string taxId, CancellationToken cancellationToken);
    Task AddCompanyCertificateAsync(CompanyCertificate companyCertificate, CancellationToken cancellationToken);
    Task<List<CompanyCertificate>> GetByBatchIdAsync(Guid batchId, CancellationToken cancellationToken);
    Task<bool> UpdatePaidAllByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken);
    Task<List<CompanyCertificate>> GetActiveBatch(string companyCode, string taxId, CancellationToken cancellationToken);
    Task<bool> CancelAllByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken);
}
