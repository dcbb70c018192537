/*
 * Transaction counts, either for a report request model or for one company code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransactionRepository
{
    Task<TransactionReportResponseModel> GetTransactionCountAsync(TransactionReportRequestModel model);
    Task<TransactionReportResponseModel> GetTransactionCountByCompanyCodeAsync(string companyCode);
}
