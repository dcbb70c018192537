/*
 * Builds a company's product pick list as text/value pairs. The shape depends on a company feature
 * flag: with the flag set, each product group becomes one entry whose value joins that group's
 * product codes; without it, each product becomes one entry with its name and code.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using Microsoft.EntityFrameworkCore;
using valdaRia.Domain.Core.ViewModels;

namespace valdaRia.Core.Application.Services
{
    public class ProductService : IProductService
    {

        private readonly ICompanyRepository companyRepository;
        private readonly IProductRepository productRepository;

        public ProductService(ICompanyRepository companyRepository, IProductRepository productRepository)
        {
            this.companyRepository = companyRepository;
            this.productRepository = productRepository;
        }

        public async Task<List<TextValue>> GetProductTextValuesAsync(string companyCode, CancellationToken cancellationToken = default)
        {
            var company = await companyRepository.GetByCompanyCode(companyCode);

            // Loads the products once, untracked and filtered by company code. Both branches below
            // reuse this list, so the grouped form needs no second query.
            var products = await productRepository.GetAll().AsNoTracking().Where(it => it.CompanyCode == companyCode).ToListAsync(cancellationToken);            
            // An unknown company code has no company row and gets the per-product list.
            if (company?.EnabledFeatures.HasFlag(EnabledFeatures.IsOnlyOneInvoiceConvert) == true)
            {
                var productTextValues = new List<TextValue>();                
                // Example: products A1 and A2 in group X and B1 in group Y give two entries, X
                // with value "A1,A2" and Y with value "B1".
                var productGroupNames = products.Select(it => it.ProductGroupName).Distinct();

                foreach (var group in productGroupNames)
                {
                    productTextValues.Add(new TextValue()
                    {
                        Text = group,
                        Value = string.Join(",", products.Where(it => it.ProductGroupName == group).Select(it => it.ProductCode))
                    });

                }
                return productTextValues;

            }
            return products.Select(it => new TextValue()
            {
                Text = it.ProductName,
                Value = it.ProductCode
            }).Distinct().ToList();


        }

    }
}
