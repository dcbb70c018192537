/*
 * Queries trader registrations for three uses: lookup by profile code, a paged MUI data grid and
 * an Excel export. The grid and the export share one ordering, newest Timestamp first with the id
 * breaking ties. They also quick-filter or search the same four fields: profile code, tax id,
 * company name and branch.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class TraderRegistrationRepository : Repository<TraderRegistration>, ITraderRegistrationRepository
{
    public TraderRegistrationRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// When several registrations share a profile code, the oldest by id is returned. The entity is
    /// tracked, so changes made to it can be saved.
    /// </summary>
    public async Task<TraderRegistration> FindByProfileCodeAsync(string profileCode)
        => await DbSet.Where(t => t.ProfileCode == profileCode).OrderBy(t => t.TraderRegistrationId).FirstOrDefaultAsync();

    public async Task<MuiDataGridResponse<TraderRegistration>> GetTraderRegistration(MuiDataGridQueryOption query)
        => await DbSet.AsNoTracking().ToMuiGridAsync(query, q => q.OrderByDescending(t => t.Timestamp).ThenByDescending(t => t.TraderRegistrationId),
            quickFilterFields: new[] { nameof(TraderRegistration.ProfileCode), nameof(TraderRegistration.TaxId), nameof(TraderRegistration.CompanyName), nameof(TraderRegistration.CompanyBranch) });

    // Registrations are not owned by a company, so companyCode does not filter; the dates bound Timestamp.
    public async Task<List<TraderRegistration>> GetTradersXlsx(string companyCode, ReportQueryXlsx request)
    {
        var query = DbSet.AsNoTracking();
        // A null request or null dates leave that side of the range open. The start date is cut to
        // midnight.
        if (request?.DateStart != null)
        {
            var start = request.DateStart.Value.Date;
            query = query.Where(t => t.Timestamp >= start);
        }
        if (request?.DateEnd != null)
        {
            // The end date covers its whole day: an end on the 5th keeps timestamps before
            // midnight starting the 6th.
            var end = request.DateEnd.Value.Date.AddDays(1);
            query = query.Where(t => t.Timestamp < end);
        }
        query = query.Search(request?.Search, nameof(TraderRegistration.ProfileCode), nameof(TraderRegistration.TaxId),
            nameof(TraderRegistration.CompanyName), nameof(TraderRegistration.CompanyBranch));
        return await query.OrderByDescending(t => t.Timestamp).ThenByDescending(t => t.TraderRegistrationId).ToListAsync();
    }
}
