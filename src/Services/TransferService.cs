/*
 * Passes a company's transfer delivery report requests straight to the repository through two
 * overloads: one paged by a PagingViewModel and one driven by a Syncfusion data adapter request.
 * Both return the repository's task without awaiting it.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class TransferService : ITransferService
    {
        private readonly ITransferRepository transferRepository;
        public TransferService(ITransferRepository transferRepository)
        {
            this.transferRepository = transferRepository;
        }

        public Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, PagingViewModel paging)
        {
            return transferRepository.GetTransferReports(companyCode, paging);
        }

        public Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, SyncfusionDataAdapterRequest adapterRequest)
        {
            return transferRepository.GetTransferReports(companyCode, adapterRequest);
        }
    }
}
