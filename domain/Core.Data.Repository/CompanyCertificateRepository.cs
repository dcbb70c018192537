/*
 * Keeps company certificate rows whose state is carried by the IsActive, IsCancelled and
 * BatchIsPaid flags. The private Active filter (matching company code, active, not cancelled) is
 * shared by the paid, cancel and active-batch methods, so a cancelled or deactivated certificate
 * drops out of all three. Bulk changes load the matching rows, set the flags with one shared
 * timestamp, and write them in a single SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CompanyCertificateRepository : Repository<CompanyCertificate>, ICompanyCertificateRepository
{
    public CompanyCertificateRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Deactivates by tax id across all companies, not by company code, and still calls save when
    /// nothing matched.
    /// </summary>
    public async Task SetInActiveAllByTaxIdAsync(string taxId, CancellationToken cancellationToken)
    {
        var certificates = await DbSet.Where(c => c.TaxId == taxId && c.IsActive).ToListAsync(cancellationToken);
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        foreach (var certificate in certificates)
        {
            certificate.IsActive = false;
            certificate.DateModified = now;
        }
        await Db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddCompanyCertificateAsync(CompanyCertificate companyCertificate, CancellationToken cancellationToken)
    {
        await DbSet.AddAsync(companyCertificate, cancellationToken);
        await Db.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<CompanyCertificate>> GetByBatchIdAsync(Guid batchId, CancellationToken cancellationToken)
        => await DbSet.Where(c => c.BatchId == batchId).OrderBy(c => c.CompanyCertificateId).ToListAsync(cancellationToken);

    /// <summary>
    /// Returns false when the company has no active, uncancelled certificate, so callers can tell a
    /// no-op from an update; rows already marked paid are set again.
    /// </summary>
    public async Task<bool> UpdatePaidAllByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken)
    {
        var certificates = await Active(companyCode).ToListAsync(cancellationToken);
        if (certificates.Count == 0)
        {
            return false;
        }
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        foreach (var certificate in certificates)
        {
            certificate.BatchIsPaid = true;
            certificate.DateModified = now;
        }
        await Db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Read-only list of the company's current certificates for one tax id, ordered by id so the
    /// sequence is stable.
    /// </summary>
    public async Task<List<CompanyCertificate>> GetActiveBatch(string companyCode, string taxId, CancellationToken cancellationToken)
        => await Active(companyCode).AsNoTracking().Where(c => c.TaxId == taxId).OrderBy(c => c.CompanyCertificateId).ToListAsync(cancellationToken);

    /// <summary>
    /// Cancelling also clears IsActive, so these rows leave the filter of
    /// SetInActiveAllByTaxIdAsync as well as Active.
    /// </summary>
    public async Task<bool> CancelAllByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken)
    {
        var certificates = await Active(companyCode).ToListAsync(cancellationToken);
        if (certificates.Count == 0)
        {
            return false;
        }
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        foreach (var certificate in certificates)
        {
            certificate.IsCancelled = true;
            certificate.IsActive = false;
            certificate.DateModified = now;
        }
        await Db.SaveChangesAsync(cancellationToken);
        return true;
    }

    private IQueryable<CompanyCertificate> Active(string companyCode)
        => DbSet.Where(c => c.CompanyCode == companyCode && c.IsActive && !c.IsCancelled);
}
