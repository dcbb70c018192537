namespace valdaRia.Core.Domain.Interfaces;

public interface ICustomerRepository : IRepository<Customer>
{
    Task<Customer> GetByKey(string taxId, string companyCode);
    // Matches a customer whose tax id starts with the given value.
    Task<Customer> GetBySomeTaxId(string taxId, string companyCode);
    Task<MuiDataGridResponse<Customer>> GetCustomerSummary(string companyCode, MuiDataGridQueryOption query);
}
