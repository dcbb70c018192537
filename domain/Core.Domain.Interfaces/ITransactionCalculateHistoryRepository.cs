/*
 * Reads transaction calculation history rows for the given start and end dates.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransactionCalculateHistoryRepository : IRepository<TransactionCalculateHistories>
{
    Task<List<TransactionCalculateHistories>> GetTransactionHistoriesAsync(DateTime startDate, DateTime endDate);
}
