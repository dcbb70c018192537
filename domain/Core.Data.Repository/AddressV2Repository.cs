/*
 * Reads the address reference tables (provinces, districts, subdistricts and postal codes) without
 * change tracking. Each keyword search trims the keyword and treats null as empty. An all-digit
 * keyword of the parent code's length filters by that parent code, other non-empty text is matched
 * as a case-insensitive substring, and an empty keyword returns the whole table. The code lengths
 * step 2, 4 and 6 from province to district to subdistrict.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class AddressV2Repository : IAddressV2Repository
{
    private readonly ValdaRiaDbContext db;

    public AddressV2Repository(ValdaRiaDbContext context)
    {
        db = context;
    }

    public async Task<List<Province>> GetAllProvincesAsync(CancellationToken cancellationToken)
        => await db.Provinces.AsNoTracking().OrderBy(p => p.ProvinceCode).ToListAsync(cancellationToken);

    public async Task<List<District>> GetAllDistrictAsync(string keyword, CancellationToken cancellationToken)
    {
        var query = db.Districts.AsNoTracking();
        keyword = keyword?.Trim() ?? string.Empty;
        // A keyword such as "10" returns the districts whose ProvinceCode is "10"; "1" or "10a"
        // fails IsCode and goes to the name search instead.
        if (IsCode(keyword, 2))
        {
            query = query.Where(d => d.ProvinceCode == keyword);
        }
        else if (keyword.Length > 0)
        {
            var text = keyword.ToLower();
            // DistrictNameEn may be null, so it is tested before lowering; a match in either
            // language keeps the row.
            query = query.Where(d => d.DistrictName.ToLower().Contains(text) || (d.DistrictNameEn != null && d.DistrictNameEn.ToLower().Contains(text)));
        }
        return await query.OrderBy(d => d.DistrictCode).ToListAsync(cancellationToken);
    }

    public async Task<List<SubDistrict>> GetAllSubDistrictAsync(string keyword, CancellationToken cancellationToken)
    {
        var query = db.SubDistricts.AsNoTracking();
        keyword = keyword?.Trim() ?? string.Empty;
        if (IsCode(keyword, 4))
        {
            query = query.Where(s => s.DistrictCode == keyword);
        }
        else if (keyword.Length > 0)
        {
            var text = keyword.ToLower();
            query = query.Where(s => s.SubDistrictName.ToLower().Contains(text) || (s.SubDistrictNameEn != null && s.SubDistrictNameEn.ToLower().Contains(text)));
        }
        return await query.OrderBy(s => s.SubDistrictCode).ToListAsync(cancellationToken);
    }

    public async Task<List<Post>> GetAllZipCodesAsync(string keyword, CancellationToken cancellationToken)
    {
        var query = db.Posts.AsNoTracking();
        keyword = keyword?.Trim() ?? string.Empty;
        // A six-digit keyword is read only as a subdistrict code, never as a fragment of a postal
        // code.
        if (IsCode(keyword, 6))
        {
            query = query.Where(p => p.SubDistrictCode == keyword);
        }
        else if (keyword.Length > 0)
        {
            // Partial match, so "10" returns every postal code that contains "10".
            query = query.Where(p => p.PostCode.Contains(keyword));
        }
        return await query.OrderBy(p => p.PostCode).ThenBy(p => p.SubDistrictCode).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Needs the exact length and digits only; an empty keyword fails the length test for every
    /// length used here, and char.IsDigit also accepts Unicode decimal digits other than 0-9.
    /// </summary>
    private static bool IsCode(string keyword, int length) => keyword.Length == length && keyword.All(char.IsDigit);
}
