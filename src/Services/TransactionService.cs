/*
 * Wraps transaction counts from the repository in a ResponseMessage, either for a report request
 * model or for one company code. Nothing is filtered or checked here; the repository results pass
 * through unchanged.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class TransactionService : ITransactionService
    {
        private readonly ITransactionRepository transactionRepository;

        public TransactionService(ITransactionRepository transactionRepository)
        {
            this.transactionRepository = transactionRepository;
        }

        public async Task<ResponseMessage> GetTransactionReportAsync(TransactionReportRequestModel model)
        {
            return new ResponseMessage(await this.transactionRepository.GetTransactionCountAsync(model));
        }

        public async Task<ResponseMessage> GetTransactionByCompanyCodeAsync(string companyCode)
        {
            return new ResponseMessage(await this.transactionRepository.GetTransactionCountByCompanyCodeAsync(companyCode));
        }
    }
}
