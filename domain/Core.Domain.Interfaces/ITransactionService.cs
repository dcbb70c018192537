/*
 * Service form of the transaction count queries, returning ResponseMessage envelopes.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransactionService
{
    Task<ResponseMessage> GetTransactionReportAsync(TransactionReportRequestModel model);
    Task<ResponseMessage> GetTransactionByCompanyCodeAsync(string companyCode);
}
