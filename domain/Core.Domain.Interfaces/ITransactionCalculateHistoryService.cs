/*
 * Returns transaction calculation histories for a request, wrapped in a ResponseMessage.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransactionCalculateHistoryService
{
    Task<ResponseMessage> GetTransactionHistoriesByRequestAsync(TransactionHistoryRequest request);
}
