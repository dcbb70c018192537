/*
 * Serves one company's email delivery summaries to a MUI grid and to an Excel export, and reads
 * and writes the custom sender settings on its profiles. Both summary methods start from
 * ReportRowQueries.EmailSummaries. The grid method hands filter, sort and paging to GridQuery; the
 * export applies the request's dates, product and search itself and returns every matching row.
 * Profiles are found through the company's GuId, which they hold as TenantId.
 */
using Microsoft.EntityFrameworkCore;
using ZonedDateTime;

namespace valdaRia.Core.Data.Repository;

public class EmailDeliveryReportV2Repository : Repository<EmailDeliveryReport>, IEmailDeliveryReportV2Repository
{
    public EmailDeliveryReportV2Repository(ValdaRiaDbContext context) : base(context)
    {
    }

    public Task<MuiDataGridResponse<EmailDeliveryReportSummary>> GetEmailReportSummary(string companyCode, MuiDataGridQueryOption adapterRequest)
    {
        // No display cutoff is applied here; only the grid request limits the rows.
        return ReportRowQueries.EmailSummaries(Db, companyCode)
            .ToMuiGridAsync(adapterRequest, q => q.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo));
    }

    public async Task<List<EmailDeliveryReportSummary>> GetEmailReportSummaryXlsx(string companyCode, ReportQueryXlsx request, CancellationToken cancellationToken)
    {
        // A null request exports every summary of the company, newest start first.
        request ??= new ReportQueryXlsx();
        // A blank or whitespace TemplateNo is passed as null instead of as text.
        var query = ReportRowQueries.EmailSummaries(Db, companyCode, string.IsNullOrWhiteSpace(request.TemplateNo) ? null : request.TemplateNo);
        if (request.DateStart.HasValue) query = query.Where(w => w.DateStart >= request.DateStart.Value);
        if (request.DateEnd.HasValue)
        {
            // DateEnd is turned into an exclusive bound by EndExclusive, so the comparison below
            // is strictly less than.
            var end = ReportRowQueries.EndExclusive(request.DateEnd.Value);
            query = query.Where(w => w.DateStart < end);
        }
        if (!string.IsNullOrWhiteSpace(request.ProductCode)) query = query.Where(w => w.ProductCode == request.ProductCode);
        // A row is kept when any of the three text columns contains the trimmed search text,
        // ignoring case. A blank search adds no filter.
        query = query.Search(request.Search, new[] { nameof(EmailDeliveryReportSummary.DocumentNo), nameof(EmailDeliveryReportSummary.BuyerName), nameof(EmailDeliveryReportSummary.EmailAddress) });
        return await query.OrderByDescending(o => o.DateStart).ThenBy(o => o.DocumentNo).ToListAsync(cancellationToken);
    }

    // Sets the custom sender of one of the company's profiles; a changed domain must be verified again.
    public async Task<bool> UpdateCustomEmailDomain(CreateCustomEmailModel model, string companyCode)
    {
        // False means a null model, an unknown company, or a profile id outside the company's
        // tenant; nothing is saved in any of these cases.
        if (model == null) return false;
        var company = await Db.Companies.FirstOrDefaultAsync(c => c.CompanyCode == companyCode);
        if (company == null) return false;
        var profile = await Db.CompanyProfiles.FirstOrDefaultAsync(p => p.CompanyProfileId == model.CompanyProfileId && p.TenantId == company.GuId);
        if (profile == null) return false;

        // A domain that really changes, ignoring case, clears IsActiveCustomDomain. Sending the
        // same domain again, or one that differs only in letter case, keeps the current flag.
        if (!string.Equals(profile.CustomDomain, model.CustomDomain, StringComparison.OrdinalIgnoreCase))
        {
            profile.IsActiveCustomDomain = false;
        }
        profile.CustomDomain = model.CustomDomain;
        profile.CustomSenderName = model.CustomSenderName;
        profile.CustomName = model.CustomName;
        profile.ReplyEmail = model.ReplyEmail;
        profile.DateModified = ZonedDateTimeHelper.Now;
        await Db.SaveChangesAsync();
        return true;
    }

    // The setting of the company's first profile.
    public async Task<CreateCustomEmailModel> GetSettingByCompanyCode(string companyCode)
    {
        // Ordering by CompanyProfileId makes the lowest id the first profile. The result is null
        // when the company is unknown or has no profile.
        return await (from c in Db.Companies
                      join p in Db.CompanyProfiles on (Guid?)c.GuId equals p.TenantId
                      where c.CompanyCode == companyCode
                      orderby p.CompanyProfileId
                      select new CreateCustomEmailModel
                      {
                          CompanyProfileId = p.CompanyProfileId,
                          CustomDomain = p.CustomDomain,
                          CustomSenderName = p.CustomSenderName,
                          CustomName = p.CustomName,
                          ReplyEmail = p.ReplyEmail
                      }).FirstOrDefaultAsync();
    }
}
