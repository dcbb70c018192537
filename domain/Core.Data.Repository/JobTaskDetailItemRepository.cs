/*
 * Reads the line items of one document for display, matched on job number and document number. The
 * company filter applies only when a company code is given. Rows are read untracked, ordered by
 * Sequence, and projected straight into DTOs, so only the listed columns are selected.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class JobTaskDetailItemRepository : Repository<JobTaskDetailItem>, IJobTaskDetailItemRepository
{
    public JobTaskDetailItemRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// A null or empty companyCode matches items of every company, so two companies that share a
    /// job and document number would have their items merged into one list.
    /// </summary>
    public Task<List<JobTaskDetailItemDto>> GetJobTaskDetailItemsAsync(string eTaxNo, string documentNo, string companyCode) =>
        DbSet.AsNoTracking()
            .Where(i => i.ETaxNo == eTaxNo && i.DocumentNo == documentNo && (companyCode == null || companyCode == "" || i.CompanyCode == companyCode))
            .OrderBy(i => i.Sequence)
            .Select(i => new JobTaskDetailItemDto
            {
                JobTaskDetailItemId = i.JobTaskDetailItemId,
                Sequence = i.Sequence,
                ProductCode = i.ProductCode,
                ProductName = i.ProductName,
                Description = i.Description,
                Quantity = i.Quantity,
                UnitName = i.UnitName,
                UnitPrice = i.UnitPrice,
                Discount = i.Discount,
                VatRate = i.VatRate,
                VatAmount = i.VatAmount,
                Total = i.Total
            })
            .ToListAsync();
}
