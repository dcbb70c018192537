/*
 * Looks up customers, identified by tax id within a company code, and pages them for a MUI data
 * grid.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CustomerRepository : Repository<Customer>, ICustomerRepository
{
    public CustomerRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<Customer> GetByKey(string taxId, string companyCode)
        => await DbSet.FirstOrDefaultAsync(c => c.TaxId == taxId && c.CompanyCode == companyCode);

    /// <summary>
    /// Prefix match on tax id where the shortest, then lowest, matching id wins, so an exact id
    /// beats longer ones: "0105" picks "0105" over "010512". A null or empty tax id returns null.
    /// </summary>
    public async Task<Customer> GetBySomeTaxId(string taxId, string companyCode)
    {
        if (string.IsNullOrEmpty(taxId))
        {
            return null;
        }
        return await DbSet.AsNoTracking().Where(c => c.CompanyCode == companyCode && c.TaxId.StartsWith(taxId))
            .OrderBy(c => c.TaxId.Length).ThenBy(c => c.TaxId).FirstOrDefaultAsync();
    }

    public async Task<MuiDataGridResponse<Customer>> GetCustomerSummary(string companyCode, MuiDataGridQueryOption query)
        => await DbSet.AsNoTracking().Where(c => c.CompanyCode == companyCode)
            .ToMuiGridAsync(query, q => q.OrderByDescending(c => c.DateModified ?? c.DateCreated).ThenBy(c => c.TaxId),
                quickFilterFields: new[] { nameof(Customer.TaxId), nameof(Customer.CustomerName), nameof(Customer.EmailAddress), nameof(Customer.PhoneNumber) });
}
