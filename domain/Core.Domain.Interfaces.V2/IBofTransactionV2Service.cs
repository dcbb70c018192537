/*
 * Returns one page of transaction details for a company between two date strings.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface IBofTransactionV2Service
{
    Task<PagedResponse<TransactionDetailsDto>> GetAllTransaction(string companyCode, string dateStart, string dateEnd, int page, int pageSize, CancellationToken cancellationToken);
}
