/*
 * Grants a user the same set of product sections already granted to others in the company that the
 * request's client reference resolves to. The user id is checked first, then the company is looked
 * up and its products are loaded. Existing authorization rows for those products are reduced to
 * one per product and section, and each one becomes a new active row for the user. Every early
 * exit and a save-count mismatch are logged to Exceptionless and return false, so the caller
 * learns only success or failure.
 */
using valdaRia.Core.Domain.Interfaces;
using ZonedDateTime;
using Exceptionless;
using Exceptionless.Logging;
using valdaRia.Domain.Core.Models;

namespace valdaRia.Core.Application.Services;

public class UserAuthorizationService : IUserAuthorizationService
{
    private readonly ICompanyRepository _companyRepository;
    private readonly IProductRepository _productRepository;
    private readonly IUserAuthorizationRepository _userAuthorizationRepository;

    public UserAuthorizationService(ICompanyRepository companyRepository, IProductRepository productRepository, IUserAuthorizationRepository userAuthorizationRepository)
    {
        _companyRepository = companyRepository;
        _productRepository = productRepository;
        _userAuthorizationRepository = userAuthorizationRepository;
    }

    public async Task<bool> CreateUserAuthorizationFromSolrabexCore(UserAuthorizationRequest request)
    {
        var isValidUserId = Guid.TryParse(request.UserId, out var userId);
        // Text that cannot be parsed as a GUID and Guid.Empty both return false before any
        // repository is called, and nothing is logged for them.
        if (!isValidUserId || userId == Guid.Empty) return false;
        var company = await _companyRepository.GetByRefClientId(request.RefClientId);
        if (company is null)
        {
            ExceptionlessClient.Default.CreateLog(nameof(CreateUserAuthorizationFromSolrabexCore), "Company not found", LogLevel.Error)
                .AddObject(request, "request")
                .AddTags("User Management")
                .Submit();
            return false;
        }

        var products = await _productRepository.GetProductByCompany(company.CompanyCode!);
        if (products.Count == 0)
        {
            ExceptionlessClient.Default.CreateLog(nameof(CreateUserAuthorizationFromSolrabexCore), "Product not found", LogLevel.Error)
                .AddObject(request, "request")
                .AddObject(company, "company")
                .AddTags("User Management")
                .Submit();
            return false;
        }
        var productCodes = products.Select(it => it.ProductCode).ToList();

        // Grouping by ProductCode and SectionName keeps one existing row per pair. For example,
        // three rows for section "X" of product "P" collapse into one, so the new user receives
        // that section once. If no rows exist for the products, the list below stays empty.
        var userAuthorizations = (await _userAuthorizationRepository.GetByProductCode(productCodes))
            .GroupBy(g => new { g.ProductCode, g.SectionName })
            .Select(g => g.First());

        var newAuthorizations = new List<UserAuthorization>();
        foreach (var userAuth in userAuthorizations)
        {
            // Only the product and section are taken from the existing row. Activity, creation
            // time and creator are set fresh for every new row.
            newAuthorizations.Add(new UserAuthorization
            {
                UserId = userId.ToString(),
                ProductCode = userAuth.ProductCode,
                SectionName = userAuth.SectionName,
                IsActive = true,
                DateCreated = ZonedDateTimeHelper.Now,
                CreatedBy = "Solrabex Core"
            });
        }

        _userAuthorizationRepository.AddRange(newAuthorizations);
        // The number of rows saved must equal the number built. An empty list is therefore
        // compared against 0.
        if (await _userAuthorizationRepository.SaveChangesAsync() != newAuthorizations.Count)
        {
            ExceptionlessClient.Default.CreateLog(nameof(CreateUserAuthorizationFromSolrabexCore), "Failed to add values or not every value added", LogLevel.Error)
                .AddObject(newAuthorizations, "newAuthorizations")
                .AddTags("User Management")
                .Submit();
            return false;
        }

        return true;
    }
}
