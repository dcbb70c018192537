/*
 * Contract that reads job task details for RD delivery of a company within a date window, capped
 * by a limit.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IDeliveryService
{
    /// <summary>
    /// When omitted, limit defaults to 1000.
    /// </summary>
    Task<List<JobTaskDetailForRdDelivery>> GetJobTaskDetailForRdDelivery(string companyCode, string productCode, string templateNo, DateTime dateStart, DateTime dateEnd, int limit = 1000);
    Task<List<JobTaskDetailForRdDelivery>> GetJobTaskDetailWaitingSendRdCustomAsync(string companyCode, DateTime dateStart, DateTime dateEnd, int limit, CancellationToken cancellationToken = default);
}
