/*
 * Repository contract that reads the line items of one document as DTOs.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailItemRepository : IRepository<JobTaskDetailItem>
{
    Task<List<JobTaskDetailItemDto>> GetJobTaskDetailItemsAsync(string eTaxNo, string documentNo, string companyCode);
}
