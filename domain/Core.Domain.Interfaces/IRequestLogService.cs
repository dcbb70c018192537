/*
 * Adds request logs and reads them back by eTax number or id, including a log's stored data.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRequestLogService
{
    Task<int> AddRequestLog(string action, string jsonContent, string eTaxNo, Response response, bool? isBatch);
    Task<RequestLog> GetLogByEtaxNoAsync(string etaxNo);
    Task<RequestLog> GetLogById(long id);
    Task<string> GetLogDataAsync(long id);
}
