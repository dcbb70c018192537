namespace valdaRia.Core.Domain.Interfaces;

public interface IProductRepository : IRepository<Product>
{
    Task<Product> GetProductByCompanyProfileCode(string companyCode, string companyProfileCode);
    Task<Product> GetCompanyProductByKey(string companyCode, string productCode, string templateNo);
    // With no templateNo, the first product with this code.
    Task<Product> GetProductDetailByCompany(string productCode, string companyCode, string templateNo = null);
    Task<List<Product>> GetProductByCompany(string companyCode);
    Task<List<Product>> GetByCodeAsync(List<string> productCodes);
    // Creates the product; templateNumber becomes the 4-digit TemplateNo when the model has none.
    Task AddProduct(ProductViewModel product, string createdBy, int templateNumber);
}
