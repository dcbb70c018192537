/*
 * Reads and writes company profiles, the branch-level company records grouped under a tenant id.
 * Most lookups go through two shared query builders. ByTenant selects a tenant's profiles ordered
 * by company code. ByCode matches a profile's own code or, through the Companies table, every
 * profile of the tenant whose company has that code, with the exact match first. Tracking lets
 * callers choose whether results are tracked for a later save, AddProfile and UpdateProfile copy
 * view-model fields through Apply, and GetDateAutoSendRD is a date calculation with no database
 * access.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class CompanyProfileRepository : Repository<CompanyProfile>, ICompanyProfileRepository
{
    /// <summary>
    /// Branch number treated as the main branch; it is the default branch for new profiles and
    /// ranks first in single-profile picks.
    /// </summary>
    private const string MainBranchNo = "00000";

    public CompanyProfileRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Ordering by company code makes the pick repeatable when several profiles share a tax id and
    /// branch.
    /// </summary>
    public async Task<CompanyProfile> GetByBranchNo(string taxId, string branchNo)
        => await DbSet.Where(p => p.TaxId == taxId && p.BranchNo == branchNo).OrderBy(p => p.CompanyCode).FirstOrDefaultAsync();

    public async Task<List<CompanyProfile>> GetByGuidAsync(Guid guId)
        => await ByTenant(guId).ToListAsync();

    public async Task<List<CompanyProfile>> GetByMainCompanyGuid(Guid mainCompanyGuid)
        => await ByTenant(mainCompanyGuid).ToListAsync();

    public async Task<int> GetCompanyProfileCountByMainCompanyGuid(Guid mainCompanyGuid)
        => await DbSet.CountAsync(p => p.TenantId == mainCompanyGuid);

    public async Task<List<CompanyProfile>> GetCompanyProfileByGuidAsync(Guid guId, bool isTracking)
        => await Tracking(ByTenant(guId), isTracking).ToListAsync();

    // A profile code gives that profile; a company code gives the profiles of that company.
    public async Task<List<CompanyProfile>> GetByCompanyCode(string companyCode)
        => await ByCode(companyCode).ToListAsync();

    public async Task<CompanyProfile> GetByCompanyProfileId(int companyProfileId)
        => await DbSet.FirstOrDefaultAsync(p => p.CompanyProfileId == companyProfileId);

    public async Task<List<CompanyProfile>> GetByTaxId(string taxId)
        => await DbSet.Where(p => p.TaxId == taxId).OrderBy(p => p.CompanyCode).ToListAsync();

    /// <summary>
    /// Picks one profile for the tax id: active before inactive, then the main branch, then the
    /// lowest company code. An inactive main branch therefore loses to an active branch "00001".
    /// </summary>
    public async Task<CompanyProfile> GetbyTaxId(string taxId)
        => await DbSet.Where(p => p.TaxId == taxId)
            .OrderByDescending(p => p.IsActive).ThenByDescending(p => p.BranchNo == MainBranchNo).ThenBy(p => p.CompanyCode)
            .FirstOrDefaultAsync();

    public async Task<List<CompanyProfile>> GetProfilesByTenantAndTaxId(Guid tenantId, string taxId)
        => await ByTenant(tenantId).Where(p => p.TaxId == taxId).ToListAsync();

    /// <summary>
    /// Unlike GetbyTaxId, this ignores IsActive and ranks only by main branch, then company code.
    /// </summary>
    public async Task<CompanyProfile> GetProfileByTenantAndTaxId(Guid tenantId, string taxId)
        => await ByTenant(tenantId).Where(p => p.TaxId == taxId)
            .OrderByDescending(p => p.BranchNo == MainBranchNo).ThenBy(p => p.CompanyCode).FirstOrDefaultAsync();

    public async Task<List<CompanyProfile>> GetCompanyProfilesByTenantIdAndTaxIdAsync(Guid tenantId, string taxId, bool isTracking)
        => await Tracking(ByTenant(tenantId).Where(p => p.TaxId == taxId), isTracking).ToListAsync();

    public async Task<List<CompanyProfile>> GetCompanyProfilesByCompanyCodeAsync(string companyCode)
        => await ByCode(companyCode).AsNoTracking().ToListAsync();

    public async Task<CompanyProfile> GetCompanyProfileByCompanyCodeAsync(string companyCode, bool isTracking)
        => await Tracking(ByCode(companyCode), isTracking).FirstOrDefaultAsync();

    public async Task<List<CompanyProfile>> GetCompanyProfilesByMainCompanyCodeAsync(string mainCompanyCode, bool isTracking)
    {
        // Profiles hold the company's GuId as TenantId. Projecting to Guid? lets a missing company
        // come back as null instead of an empty Guid, and that case returns an empty list.
        var tenant = await Db.Companies.AsNoTracking().Where(c => c.CompanyCode == mainCompanyCode)
            .Select(c => (Guid?)c.GuId).FirstOrDefaultAsync();
        if (tenant == null)
        {
            return new List<CompanyProfile>();
        }
        return await Tracking(ByTenant(tenant.Value), isTracking).ToListAsync();
    }

    public async Task<CompanyProfile> GetCompanyByCodeAndTantIdAsync(Guid tenantId, string companyCode)
        => await DbSet.FirstOrDefaultAsync(p => p.TenantId == tenantId && p.CompanyCode == companyCode);

    public async Task<bool> IsExistsByTenantId(Guid tenantId)
        => await DbSet.AnyAsync(p => p.TenantId == tenantId);

    public async Task<CompanyProfile> AddProfile(CompanyProfileViewModel profile, string createdBy)
    {
        // TaxId, LineLiff and IsSendPdfPassword are set here at creation; Apply then fills the
        // address and options, and BranchNo falls back to MainBranchNo because the new entity has
        // none.
        var entity = new CompanyProfile
        {
            CompanyCode = profile.CompanyCode,
            TenantId = profile.TenantId,
            TaxId = profile.TaxId,
            LineLiff = profile.LineLiff,
            IsSendPdfPassword = profile.IsSendPdfPassword ?? false,
            IsActive = true,
            DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now,
            CreatedBy = createdBy
        };
        Apply(profile, entity);
        DbSet.Add(entity);
        await Db.SaveChangesAsync();
        return entity;
    }

    public async Task<CompanyProfile> UpdateProfile(CompanyProfileViewModel profile, string modifiedBy)
    {
        // A null view model, or one without an id, yields null instead of throwing; null is also
        // returned when no row has that id.
        if (profile?.CompanyProfileId == null)
        {
            return null;
        }
        var entity = await DbSet.FirstOrDefaultAsync(p => p.CompanyProfileId == profile.CompanyProfileId.Value);
        if (entity == null)
        {
            return null;
        }
        // Apply runs first and copies fields such as the address lines and phone numbers
        // unconditionally, so a null there overwrites the stored value, while TaxId,
        // IsSendPdfPassword and LineLiff below change only when supplied.
        Apply(profile, entity);
        if (!string.IsNullOrEmpty(profile.TaxId))
        {
            entity.TaxId = profile.TaxId;
        }
        if (profile.IsSendPdfPassword.HasValue)
        {
            entity.IsSendPdfPassword = profile.IsSendPdfPassword.Value;
        }
        if (profile.LineLiff != null)
        {
            entity.LineLiff = profile.LineLiff;
        }
        entity.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        entity.ModifiedBy = modifiedBy;
        await Db.SaveChangesAsync();
        return entity;
    }

    public async Task<CompanyProfile> UpdateLineLiff(string companyCode, string lineLiff)
    {
        // ByCode ranks the profile whose own code matches first, so this updates that profile when
        // it exists, otherwise the lowest-coded profile of the tenant whose company has this code.
        var profile = await ByCode(companyCode).FirstOrDefaultAsync();
        if (profile == null)
        {
            return null;
        }
        // An empty string is stored as null, so empty and missing are kept the same way.
        profile.LineLiff = string.IsNullOrEmpty(lineLiff) ? null : lineLiff;
        profile.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        await Db.SaveChangesAsync();
        return profile;
    }

    public async Task SetCerRequestStatus(int companyProfileId, bool isRequested)
    {
        var profile = await DbSet.FirstOrDefaultAsync(p => p.CompanyProfileId == companyProfileId);
        if (profile == null)
        {
            return;
        }
        profile.IsCerRequest = isRequested;
        // Turning the request off keeps the earlier request date rather than clearing it.
        profile.DateCerRequest = isRequested ? ZonedDateTime.ZonedDateTimeHelper.Now : profile.DateCerRequest;
        await Db.SaveChangesAsync();
    }

    public async Task<List<CompanyProfile>> GetProfileCustomDomainAsync()
        => await DbSet.AsNoTracking().Where(p => p.IsActiveCustomDomain == true && p.CustomDomain != null && p.CustomDomain != "")
            .OrderBy(p => p.CompanyProfileId).ToListAsync();

    public async Task UpdateCustomDomainAsync(string modifiedBy, int companyProfileId, string customDomain, string customSenderName, bool isEnabled)
    {
        var profile = await DbSet.FirstOrDefaultAsync(p => p.CompanyProfileId == companyProfileId);
        if (profile == null)
        {
            return;
        }
        profile.CustomDomain = customDomain;
        profile.CustomSenderName = customSenderName;
        profile.IsActiveCustomDomain = isEnabled;
        profile.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        profile.ModifiedBy = modifiedBy;
        await Db.SaveChangesAsync();
    }

    // Rule (D10): documents go to the Revenue Department by the 15th of the month after the month
    // of the document. SendForAllReceipt (or no setting) sends at once; OnlyProgram sends on
    // defaultDay of the following month; CustomDay on AutoSendRdCustomDay (capped at 15; unset uses defaultDay)
    // of the following month. A date already past becomes now.
    public DateTime? GetDateAutoSendRD(DateTime now, DateTime dateDocument, CompanyProfile companyProfile, int defaultDay)
    {
        if (companyProfile == null)
        {
            return null;
        }
        var type = companyProfile.AutoSendRdType ?? AutoSendRdType.SendForAllReceipt;
        if (type == AutoSendRdType.SendForAllReceipt)
        {
            return now;
        }
        // defaultDay applies to OnlyProgram and to CustomDay without a positive custom day; only
        // the custom day is capped at 15, while defaultDay is only clamped to the month length
        // below.
        var day = defaultDay;
        if (type == AutoSendRdType.CustomDay && companyProfile.AutoSendRdCustomDay is > 0)
        {
            day = Math.Min(companyProfile.AutoSendRdCustomDay.Value, 15);
        }
        // Day 1 of the month after the document's month, with now's Kind; a document in month 12
        // rolls over to month 1 of the next year.
        var nextMonth = new DateTime(dateDocument.Year, dateDocument.Month, 1, 0, 0, 0, now.Kind).AddMonths(1);
        // The day is clamped to 1 through the month's length and added as an offset from day 1.
        // Custom day 10 gives day 10, a defaultDay of 31 in February gives its last day, and 0
        // gives day 1.
        var date = nextMonth.AddDays(Math.Clamp(day, 1, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)) - 1);
        // For a document from the month before last with day 10, processed on day 20, the computed
        // date has already passed, so now is returned.
        return date < now ? now : date;
    }

    private IQueryable<CompanyProfile> ByTenant(Guid tenantId)
        => DbSet.Where(p => p.TenantId == tenantId).OrderBy(p => p.CompanyCode);

    private IQueryable<CompanyProfile> ByCode(string code)
    {
        // Left as an unexecuted query, so the tenant lookup runs inside the same database query as
        // the profile filter.
        var tenants = Db.Companies.Where(c => c.CompanyCode == code).Select(c => (Guid?)c.GuId);
        // Descending order on a bool puts true first, so the profile whose own code equals code
        // comes before its siblings.
        return DbSet.Where(p => p.CompanyCode == code || tenants.Contains(p.TenantId))
            .OrderByDescending(p => p.CompanyCode == code).ThenBy(p => p.CompanyCode);
    }

    private static IQueryable<CompanyProfile> Tracking(IQueryable<CompanyProfile> query, bool isTracking)
        => isTracking ? query.AsTracking() : query.AsNoTracking();

    private static void Apply(CompanyProfileViewModel source, CompanyProfile target)
    {
        if (!string.IsNullOrEmpty(source.CompanyName)) target.CompanyName = source.CompanyName;
        target.CompanyNameEn = source.CompanyNameEn;
        // A blank branch code keeps the current BranchNo, or MainBranchNo when there is none; a "
        // " on a new profile gives MainBranchNo.
        target.BranchNo = string.IsNullOrWhiteSpace(source.BranchCode) ? (target.BranchNo ?? MainBranchNo) : source.BranchCode;
        target.BuildingNumber = source.BuildingNumber;
        target.BuildingName = source.BuildingName;
        target.Address1 = source.Address;
        target.Address2 = source.Address2;
        target.Address1En = source.AddressEn;
        target.Address2En = source.Address2En;
        target.Alley = source.Alley;
        target.Village = source.Village;
        target.VillageNumber = source.VillageNumber;
        target.Street = source.Street;
        target.ProvinceCode = source.ProvinceCode;
        target.DistrictCode = source.DistrictCode;
        target.SubDistrictCode = source.SubDistrictCode;
        target.PostCode = source.PostCode;
        // Country falls back to the stored value, then to "TH".
        target.CountryCode = source.CountryCode ?? target.CountryCode ?? "TH";
        target.PhoneNumber = source.PhoneNumber;
        target.FaxNumber = source.FaxNumber;
        if (source.ThemeColor != null) target.ThemeColor = source.ThemeColor;
        if (source.ImageFile != null)
        {
            // Backslashes become slashes before GetFileName, so a Windows-style client path such
            // as C:\x\logo.png reduces to logo.png on any operating system.
            target.LogoFileName = Path.GetFileName(source.ImageFile.FileName.Replace('\\', '/'));
        }
        else if (!string.IsNullOrEmpty(source.LogoFileName))
        {
            target.LogoFileName = source.LogoFileName;
        }
        if (source.IsUseCustomTemplate.HasValue) target.IsUseCustomTemplate = source.IsUseCustomTemplate;
        if (source.IsRequestCertificateProcess.HasValue) target.IsCerRequest = source.IsRequestCertificateProcess;
        if (source.DateCerRequest.HasValue) target.DateCerRequest = source.DateCerRequest;
        if (source.SendRdType.HasValue) target.AutoSendRdType = source.SendRdType;
        // The custom day is rewritten whenever a send type is given, so setting a type without a
        // day resets it to null.
        if (source.SendRdType.HasValue || source.SendRdCustomDay.HasValue) target.AutoSendRdCustomDay = source.SendRdCustomDay;
        if (source.IsSendSms.HasValue) target.IsSendSms = source.IsSendSms;
    }
}
