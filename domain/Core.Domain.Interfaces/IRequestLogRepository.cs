/*
 * RequestLog data access that looks up a log by eTax number or by numeric id.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRequestLogRepository : IRepository<RequestLog>
{
    Task<RequestLog> GetLogByEtaxNo(string eTaxNo);
    Task<RequestLog> GetLogByIdAsync(long id);
}
