/*
 * Contract for customer lookups by tax id within a company and for a paged customer summary, each
 * wrapped in a ResponseMessage.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICustomerService
{
    Task<ResponseMessage> GetCustomerSummaries(string companyCode, MuiDataGridQueryOption query);
    Task<ResponseMessage> GetCustomerByTaxId(string customerTaxId, string companyCode);
    Task<ResponseMessage> GetByTaxId(string customerTaxId, string companyCode);
}
