/*
 * Repository contract that reads every history row of one document by e-tax number, document
 * number and company code.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailHistoryRepository : IRepository<valdaRia.Domain.Core.Models.JobTaskDetailHistory>
{
    Task<List<valdaRia.Domain.Core.Models.JobTaskDetailHistory>> GetAsync(string eTaxNo, string documentNo, string companyCode);
}
