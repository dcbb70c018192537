/*
 * Looks up and inserts products, which are told apart by company, product code and template
 * number. Queries that can match several rows sort by product code and then template, so the first
 * row or list order is stable from call to call.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class ProductRepository : Repository<Product>, IProductRepository
{
    public ProductRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Sorting IsActive in descending order puts active products first, so an inactive match is
    /// returned only when the profile has no active product.
    /// </summary>
    public async Task<Product> GetProductByCompanyProfileCode(string companyCode, string companyProfileCode)
        => await DbSet.Where(p => p.CompanyCode == companyCode && p.CompanyProfileCode == companyProfileCode)
            .OrderByDescending(p => p.IsActive).ThenBy(p => p.ProductCode).ThenBy(p => p.TemplateNo).FirstOrDefaultAsync();

    public async Task<Product> GetCompanyProductByKey(string companyCode, string productCode, string templateNo)
        => await DbSet.FirstOrDefaultAsync(p => p.CompanyCode == companyCode && p.ProductCode == productCode && p.TemplateNo == templateNo);

    /// <summary>
    /// A null templateNo matches every template and the lowest TemplateNo is picked. An empty
    /// string is not null, so it matches only an empty TemplateNo.
    /// </summary>
    public async Task<Product> GetProductDetailByCompany(string productCode, string companyCode, string templateNo = null)
        => await DbSet.Where(p => p.ProductCode == productCode && p.CompanyCode == companyCode && (templateNo == null || p.TemplateNo == templateNo))
            .OrderBy(p => p.TemplateNo).FirstOrDefaultAsync();

    /// <summary>
    /// Only active products are listed.
    /// </summary>
    public async Task<List<Product>> GetProductByCompany(string companyCode)
        => await DbSet.Where(p => p.CompanyCode == companyCode && p.IsActive).OrderBy(p => p.ProductCode).ThenBy(p => p.TemplateNo).ToListAsync();

    public async Task<List<Product>> GetByCodeAsync(List<string> productCodes)
    {
        // A null list is replaced by an empty one, so the query returns no products.
        var codes = productCodes ?? new List<string>();
        return await DbSet.AsNoTracking().Where(p => codes.Contains(p.ProductCode)).OrderBy(p => p.ProductCode).ThenBy(p => p.TemplateNo).ToListAsync();
    }

    public async Task AddProduct(ProductViewModel product, string createdBy, int templateNumber)
    {
        // An empty TemplateNo is replaced by templateNumber padded to four digits, so 7 becomes
        // "0007". DateCreated comes from ZonedDateTimeHelper.Now, not from the view model.
        DbSet.Add(new Product
        {
            ProductCode = product.ProductCode,
            TemplateNo = string.IsNullOrEmpty(product.TemplateNo) ? templateNumber.ToString("0000") : product.TemplateNo,
            CompanyCode = product.CompanyCode,
            CompanyProfileCode = product.CompanyProfileCode,
            ProductName = product.ProductName,
            ProductGroupName = product.ProductGroupName,
            WorkingFlag = product.WorkingFlag,
            IsPdf = product.IsPdf,
            IsXml = product.IsXml,
            IsSigning = product.IsSigning,
            IsPdfa3 = product.IsPdfa3,
            Pdfa3width = product.Pdfa3width,
            Pdfa3height = product.Pdfa3height,
            IsZipXml = product.IsZipXml,
            IsZipPdf = product.IsZipPdf,
            SignatureAppearanceId = product.SignatureAppearanceId,
            IsAutoSendMail = product.IsAutoSendMail,
            IsAutoSendSms = product.IsAutoSendSms,
            IsAutoSendRd = product.IsAutoSendRd,
            IsDocOne = product.IsDocOne,
            SmstemplateId = product.SmstemplateId,
            SmsSenderId = product.SmsSenderId,
            IsActive = product.IsActive,
            DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
            CreatedBy = createdBy
        });
        // Saves at once, unlike the base Add, which only stages the entity.
        await Db.SaveChangesAsync();
    }
}
