namespace valdaRia.Core.Domain.Interfaces;

public interface ITransferRepository
{
    // A new RD conversation id for the seller tax id.
    string GenerateConversationId(string taxId);
    Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, PagingViewModel paging);
    Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
}
