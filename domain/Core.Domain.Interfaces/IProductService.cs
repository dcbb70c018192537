/*
 * Returns a company's products as TextValue items; the cancellation token is optional.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IProductService
{
    Task<List<valdaRia.Domain.Core.ViewModels.TextValue>> GetProductTextValuesAsync(string companyCode, CancellationToken cancellationToken = default);
}
