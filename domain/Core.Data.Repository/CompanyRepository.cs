/*
 * Reads and writes the Company table, whose GuId is the tenant id that company profiles point to.
 * Grid and list queries project companies into view models or summaries inside the query, so only
 * those columns are fetched. ToViewModels and ToSummaries are internal so that CompanyV2Repository
 * reuses the same projections. AddCompany saves at once, while CreateSystemuser only stages a user
 * for a later save.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CompanyRepository : Repository<Company>, ICompanyRepository
{
    public CompanyRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<Company> GetByCompanyCode(string companyCode)
        => await DbSet.FirstOrDefaultAsync(c => c.CompanyCode == companyCode);

    public async Task<Company> GetByGuid(Guid guId)
        => await DbSet.FirstOrDefaultAsync(c => c.GuId == guId);

    /// <summary>
    /// A null id returns null without a query; when several companies match, an active one wins,
    /// then the lowest company code.
    /// </summary>
    public async Task<Company> GetByRefClientId(int? refClientId)
    {
        if (!refClientId.HasValue)
        {
            return null;
        }
        return await DbSet.Where(c => c.RefClientId == refClientId).OrderByDescending(c => c.IsActive).ThenBy(c => c.CompanyCode).FirstOrDefaultAsync();
    }

    /// <summary>
    /// An unknown code yields Guid.Empty, the default of the projected Guid, not null.
    /// </summary>
    public async Task<Guid> GetGuidByCompanyCode(string companyCode)
        => await DbSet.Where(c => c.CompanyCode == companyCode).Select(c => c.GuId).FirstOrDefaultAsync();

    public async Task<List<Company>> GetCompanyByTenantId(Guid? tenantId)
    {
        if (!tenantId.HasValue)
        {
            return new List<Company>();
        }
        return await DbSet.AsNoTracking().Where(c => c.GuId == tenantId).OrderBy(c => c.CompanyCode).ToListAsync();
    }

    /// <summary>
    /// Earliest record date to display: midnight today minus DayOfRecordDisplay days, so 30 gives
    /// 30 days back. A missing company or a zero or negative setting gives DateTime.MinValue, which
    /// lets any date pass a lower-bound filter.
    /// </summary>
    public async Task<DateTime> GetDayRecordDisplayLimitAsync(string companyCode)
    {
        // Projected as int? so that a missing company reads as null rather than 0.
        var days = await DbSet.Where(c => c.CompanyCode == companyCode).Select(c => (int?)c.DayOfRecordDisplay).FirstOrDefaultAsync();
        if (!days.HasValue || days.Value <= 0)
        {
            return DateTime.MinValue;
        }
        return ZonedDateTime.ZonedDateTimeHelper.Now.Date.AddDays(-days.Value);
    }

    public async Task<ListWithIndexOf<CompanyViewModel>> GetAll(SyncfusionDataAdapterRequest adapterRequest)
        => await ToViewModels(DbSet.AsNoTracking()).ToSyncfusionGridAsync(adapterRequest, q => q.OrderBy(c => c.CompanyCode));

    public async Task<List<CompanyViewModel>> GetActiveCompanyAsync()
        => await ToViewModels(DbSet.AsNoTracking().Where(c => c.IsActive)).OrderBy(c => c.CompanyCode).ToListAsync();

    public async Task<ListWithIndexOf<valdaRia.Core.Domain.Models.CompanySummary>> GetCompaiesSummary(SyncfusionDataAdapterRequest adapterRequest)
        => await ToSummaries(Db).ToSyncfusionGridAsync(adapterRequest, q => q.OrderBy(c => c.CompanyCode));

    public async Task AddCompany(CreateUpdateCompanyViewModel company, string createdBy)
    {
        // CompanySymbol and SubDomain both start as the company code, and GuId is a time-ordered
        // version 7 Guid.
        DbSet.Add(new Company
        {
            CompanyCode = company.CompanyCode,
            CompanyName = company.CompanyName,
            CompanySymbol = company.CompanyCode,
            TaxId = company.TaxId,
            GuId = Guid.CreateVersion7(),
            JobType = company.JobType,
            CronReturn = company.CronReturn,
            IsAutoSendMail = company.IsAutoSendMail,
            IsAutoSendSms = company.IsAutoSendSms,
            IsAutoSendRd = company.IsAutoSendRd,
            IsDocOne = company.IsDocOne,
            IsExternalSftp = company.IsExternalSftp,
            SizeZipPdf = company.SizeZipPdf,
            SizeZipXml = company.SizeZipXml,
            DayOfRecordDisplay = company.DayOfRecordDisplay,
            DayOfKeepFile = company.DayOfKeepFile,
            CanEditEmail = company.CanEditEmail,
            CanEditSmsTelNo = company.CanEditSmsTelNo,
            SubDomain = company.CompanyCode,
            IsActive = true,
            DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
            CreatedBy = createdBy
        });
        await Db.SaveChangesAsync();
    }

    public async Task CreateSystemuser(Company company, bool isActive)
    {
        // The check covers both the database and users added to this context but not yet saved, so
        // calling this twice before a save stages only one System user per company code.
        var exists = await Db.Users.AnyAsync(u => u.CompanyCode == company.CompanyCode && u.DisplayName == "System")
            || Db.Users.Local.Any(u => u.CompanyCode == company.CompanyCode && u.DisplayName == "System");
        if (exists)
        {
            return;
        }
        // Only added to the context; nothing is saved here, so the caller must call
        // SaveChangesAsync on the same context.
        Db.Users.Add(new User
        {
            UserId = Guid.CreateVersion7().ToString(),
            CompanyCode = company.CompanyCode,
            DisplayName = "System",
            AccessLevel = (int)AccessLevel.User,
            IsActive = isActive,
            DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
            CreatedBy = "System"
        });
    }

    internal static IQueryable<CompanyViewModel> ToViewModels(IQueryable<Company> companies)
        => companies.Select(c => new CompanyViewModel
        {
            CompanyCode = c.CompanyCode,
            CompanyName = c.CompanyName,
            CompanySymbol = c.CompanySymbol,
            TaxId = c.TaxId,
            GuId = c.GuId,
            RefClientId = c.RefClientId,
            CustomerCode = c.CustomerCode,
            JobType = c.JobType,
            EmailAlert = c.EmailAlert,
            IsAutoSendMail = c.IsAutoSendMail,
            IsAutoSendSms = c.IsAutoSendSms,
            IsAutoSendRd = c.IsAutoSendRd,
            IsDocOne = c.IsDocOne,
            DayOfRecordDisplay = c.DayOfRecordDisplay,
            DayOfKeepFile = c.DayOfKeepFile,
            SubDomain = c.SubDomain,
            EnabledFeatures = c.EnabledFeatures,
            IsOnboardingCompleted = c.IsOnboardingCompleted,
            IsActive = c.IsActive,
            DateCreated = c.DateCreated
        });

    internal static IQueryable<valdaRia.Core.Domain.Models.CompanySummary> ToSummaries(ValdaRiaDbContext db)
        => db.Companies.AsNoTracking().Select(c => new valdaRia.Core.Domain.Models.CompanySummary
        {
            CompanyCode = c.CompanyCode,
            CompanySymbol = c.CompanySymbol,
            CompanyName = c.CompanyName,
            TaxId = c.TaxId,
            ProductCount = db.Products.Count(p => p.CompanyCode == c.CompanyCode),
            JobType = c.JobType,
            IsActive = c.IsActive,
            DateCreated = c.DateCreated
        });
}
