/*
 * Reads billing calculation histories for a day range without tracking, sorted by company and then
 * period start.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class TransactionCalculateHistoryRepository : Repository<TransactionCalculateHistories>, ITransactionCalculateHistoryRepository
{
    public TransactionCalculateHistoryRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    // Billing periods lying within the days startDate..endDate (both inclusive).
    public async Task<List<TransactionCalculateHistories>> GetTransactionHistoriesAsync(DateTime startDate, DateTime endDate)
    {
        var from = startDate.Date;
        // A period counts only if it starts on or after the first day and ends before the day
        // after the last. For example, 1st..31st keeps periods ending by 23:59:59 on the 31st.
        var to = endDate.Date.AddDays(1);
        return await DbSet.AsNoTracking()
            .Where(w => w.DateStart >= from && w.DateEnd < to)
            .OrderBy(o => o.CompanyCode).ThenBy(o => o.DateStart)
            .ToListAsync();
    }
}
