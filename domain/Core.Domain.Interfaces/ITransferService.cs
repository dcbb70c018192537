/*
 * A company's transfer delivery reports, paged either by a PagingViewModel or by a Syncfusion data
 * adapter request.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ITransferService
{
    Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, PagingViewModel paging);
    Task<ListWithIndexOf<TransferDeliveryReport>> GetTransferReports(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
}
