/*
 * Serves the newer company screens: MUI data grid paging, keyword search, spreadsheet export,
 * existence checks, next company code generation and single-field updates. It reuses the view
 * model and summary projections of CompanyRepository. SearchSummaries is the keyword filter shared
 * by the summary grid and the export.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CompanyV2Repository : Repository<Company>, ICompanyV2Repository
{
    public CompanyV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<MuiDataGridResponse<CompanyViewModel>> GetAll(MuiDataGridQueryOption adapterRequest)
        => await CompanyRepository.ToViewModels(DbSet.AsNoTracking())
            .ToMuiGridAsync(adapterRequest, q => q.OrderBy(c => c.CompanyCode),
                quickFilterFields: new[] { nameof(CompanyViewModel.CompanyCode), nameof(CompanyViewModel.CompanyName), nameof(CompanyViewModel.TaxId) });

    public async Task<MuiDataGridResponse<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaniesSummary(MuiDataGridQueryOption adapterRequest, string keyword)
        => await SearchSummaries(keyword)
            .ToMuiGridAsync(adapterRequest, q => q.OrderBy(c => c.CompanyCode),
                quickFilterFields: new[] { nameof(valdaRia.Core.Domain.Models.CompanySummary.CompanyCode), nameof(valdaRia.Core.Domain.Models.CompanySummary.CompanyName), nameof(valdaRia.Core.Domain.Models.CompanySummary.TaxId) });

    public async Task<List<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaniesXlsx(string companyCode, ReportQueryXlsx request)
    {
        var query = SearchSummaries(request?.Search);
        if (request?.DateStart != null)
        {
            // Date bounds cover whole days: the start is midnight of DateStart and the end is the
            // next midnight after DateEnd, so a DateEnd on day 5 includes all of day 5.
            var start = request.DateStart.Value.Date;
            query = query.Where(c => c.DateCreated >= start);
        }
        if (request?.DateEnd != null)
        {
            var end = request.DateEnd.Value.Date.AddDays(1);
            query = query.Where(c => c.DateCreated < end);
        }
        return await query.OrderBy(c => c.CompanyCode).ToListAsync();
    }

    /// <summary>
    /// True when either identifier matches an existing company; an empty tax id or a null ref
    /// client id is ignored, so with both missing the result is false.
    /// </summary>
    public async Task<bool> IsCompanyExist(string taxId, int? refClientId, CancellationToken cancellationToken)
        => await DbSet.AnyAsync(c => (!string.IsNullOrEmpty(taxId) && c.TaxId == taxId) || (refClientId.HasValue && c.RefClientId == refClientId), cancellationToken);

    public async Task<(string CompanyCode, string CompanySymbol)> GetLastCompanyCode(string prefix, CancellationToken cancellationToken)
    {
        prefix ??= string.Empty;
        // An empty prefix matches every company code.
        var codes = await DbSet.Where(c => c.CompanyCode.StartsWith(prefix)).Select(c => c.CompanyCode).ToListAsync(cancellationToken);
        // Suffixes that do not parse count as 0; with prefix "C" and codes C00007 and C00012 the
        // maximum is 12, and with no codes it is 0.
        var max = codes.Select(c => int.TryParse(c.Substring(prefix.Length), out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // The next number is padded to at least five digits, so 12 becomes C00013; a number longer
        // than five digits is kept whole. Both tuple fields get the same code.
        var code = $"{prefix}{(max + 1).ToString().PadLeft(5, '0')}";
        return (code, code);
    }

    public async Task<Company> AddCompanyAsync(Company company, CancellationToken cancellationToken)
    {
        await DbSet.AddAsync(company, cancellationToken);
        await Db.SaveChangesAsync(cancellationToken);
        return company;
    }

    public async Task<Company> GetCompanyByCodeAsync(string companyCode, CancellationToken cancellationToken = default)
        => await DbSet.FirstOrDefaultAsync(c => c.CompanyCode == companyCode, cancellationToken);

    public async Task<bool> IsCertificateExist(string companyCode, CancellationToken cancellationToken)
        => await Db.CompanyCertificates.AnyAsync(c => c.CompanyCode == companyCode && c.IsActive && !c.IsCancelled, cancellationToken);

    public async Task<bool> UpdateCompanyForLineMessage(string companyCode, string hashKey)
    {
        var company = await DbSet.FirstOrDefaultAsync(c => c.CompanyCode == companyCode);
        if (company == null)
        {
            return false;
        }
        company.HashKey = hashKey;
        company.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        // True only when SaveChangesAsync reports a changed row.
        return await Db.SaveChangesAsync() > 0;
    }

    public async Task<bool> UpdateOnboardingCompletion(string companyCode)
    {
        var company = await DbSet.FirstOrDefaultAsync(c => c.CompanyCode == companyCode);
        if (company == null)
        {
            return false;
        }
        // Already completed counts as success without a save.
        if (company.IsOnboardingCompleted)
        {
            return true;
        }
        company.IsOnboardingCompleted = true;
        company.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        return await Db.SaveChangesAsync() > 0;
    }

    private IQueryable<valdaRia.Core.Domain.Models.CompanySummary> SearchSummaries(string keyword)
    {
        var query = CompanyRepository.ToSummaries(Db);
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // Both sides are lowered for a case-insensitive match, and null columns are skipped.
            var text = keyword.Trim().ToLower();
            query = query.Where(c => (c.CompanyCode != null && c.CompanyCode.ToLower().Contains(text))
                || (c.CompanyName != null && c.CompanyName.ToLower().Contains(text))
                || (c.TaxId != null && c.TaxId.ToLower().Contains(text)));
        }
        return query;
    }
}
