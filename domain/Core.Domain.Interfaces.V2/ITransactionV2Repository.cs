/*
 * Counts a company's transactions. Documents are counted by SMS, email and RD status under a grid
 * query, and a plain integer total is given between two date strings.
 */
namespace valdaRia.Core.Domain.Interfaces.V2;

public interface ITransactionV2Repository
{
    Task<TransactionCountDto> GetDocumentBySmsCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken);
    Task<TransactionCountDto> GetDocumentByEmailCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken);
    Task<TransactionRdStatusCountDto> GetDocumentByRdStatusCount(string companyCode, MuiDataGridQueryOption query, CancellationToken cancellationToken);
    Task<int> GetTransactionCountByCompany(string companyCode, string dateStart, string dateEnd, CancellationToken cancellationToken);
}
