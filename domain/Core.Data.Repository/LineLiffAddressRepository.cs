/*
 * Keeps each LINE user's saved addresses, with at most one default kept through the add, update
 * and delete paths. Each write loads the user's other tracked addresses, changes their IsDefault
 * flags, and saves everything in one SaveChangesAsync. Guest addresses are later linked to a LINE
 * user by guest id.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class LineLiffAddressRepository : Repository<LineLiffAddress>, ILineLiffAddressRepository
{
    public LineLiffAddressRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    /// <summary>
    /// The default address comes first, then the rest by last edit, using the creation time for
    /// rows never edited.
    /// </summary>
    public async Task<List<LineLiffAddress>> GetAddressByLineUserIdAsync(string lineUserId)
        => await DbSet.AsNoTracking().Where(a => a.LineUserId == lineUserId)
            .OrderByDescending(a => a.IsDefault).ThenByDescending(a => a.DateModified ?? a.DateCreated).ToListAsync();

    public async Task<LineLiffAddress> GetAddressByAddressIdAsync(string lineUserId, long addressId)
        => await DbSet.AsNoTracking().FirstOrDefaultAsync(a => a.LineUserId == lineUserId && a.AddressId == addressId);

    public async Task<LineLiffAddressResponse> AddAddressAsync(LineLiffAddress address)
    {
        // The key is reset so the database assigns it, and the row starts with no modification
        // time.
        address.AddressId = 0;
        address.DateCreated = ZonedDateTime.ZonedDateTimeHelper.Now;
        address.DateModified = null;
        if (!string.IsNullOrEmpty(address.LineUserId))
        {
            var others = await DbSet.Where(a => a.LineUserId == address.LineUserId).ToListAsync();
            // A user's first address becomes the default even when IsDefault was false. An address
            // with no LineUserId skips all default handling.
            if (others.Count == 0)
            {
                address.IsDefault = true;
            }
            else if (address.IsDefault)
            {
                // The other addresses are tracked, so clearing their flags is saved together with
                // the insert.
                others.ForEach(a => a.IsDefault = false);
            }
        }
        DbSet.Add(address);
        var saved = await Db.SaveChangesAsync() > 0;
        return saved
            ? new LineLiffAddressResponse(address, valdaRia.Domain.Core.Enums.HttpStatusCode.HttpStatusCodeSuccess)
            : new LineLiffAddressResponse(null, valdaRia.Domain.Core.Enums.HttpStatusCode.HttpStatusCodeNoData);
    }

    public async Task<bool> UpdateAddressAsync(LineLiffAddress address)
    {
        // All of the user's addresses are loaded so the default can move in one save. An AddressId
        // owned by another user is not found, and the method returns false.
        var addresses = await DbSet.Where(a => a.LineUserId == address.LineUserId).ToListAsync();
        var existing = addresses.FirstOrDefault(a => a.AddressId == address.AddressId);
        if (existing == null)
        {
            return false;
        }
        existing.CustomerName = address.CustomerName;
        existing.TaxId = address.TaxId;
        existing.TaxSchemeId = address.TaxSchemeId;
        existing.BranchNo = address.BranchNo;
        existing.EmailAddress = address.EmailAddress;
        existing.PhoneNumber = address.PhoneNumber;
        existing.Address1 = address.Address1;
        existing.ProvinceCode = address.ProvinceCode;
        existing.ProvinceName = address.ProvinceName;
        existing.DistrictCode = address.DistrictCode;
        existing.DistrictName = address.DistrictName;
        existing.SubdistrictCode = address.SubdistrictCode;
        existing.SubdistrictName = address.SubdistrictName;
        existing.PostCode = address.PostCode;
        if (address.IsDefault)
        {
            // Exactly one address, this one, stays default after saving.
            addresses.ForEach(a => a.IsDefault = a.AddressId == existing.AddressId);
        }
        else
        {
            // Clearing the flag on the current default leaves the user with no default address.
            existing.IsDefault = false;
        }
        existing.DateModified = ZonedDateTime.ZonedDateTimeHelper.Now;
        return await Db.SaveChangesAsync() > 0;
    }

    public async Task<bool> DeleteAddressByKeyAsync(string lineUserId, long addressId)
    {
        var address = await DbSet.FirstOrDefaultAsync(a => a.LineUserId == lineUserId && a.AddressId == addressId);
        if (address == null)
        {
            return false;
        }
        DbSet.Remove(address);
        // When the default is deleted, the most recently edited or created remaining address
        // becomes the default, in the same save as the removal.
        if (address.IsDefault)
        {
            var next = await DbSet.Where(a => a.LineUserId == lineUserId && a.AddressId != addressId)
                .OrderByDescending(a => a.DateModified ?? a.DateCreated).FirstOrDefaultAsync();
            if (next != null)
            {
                next.IsDefault = true;
            }
        }
        return await Db.SaveChangesAsync() > 0;
    }

    public async Task<bool> UpdateLineUserIdByGuestGuIdAsync(string lineUserId, Guid guestGuId)
    {
        // Only addresses not yet linked to a LINE user are claimed; false when there are none.
        var addresses = await DbSet.Where(a => a.GuestGuId == guestGuId && (a.LineUserId == null || a.LineUserId == "")).ToListAsync();
        if (addresses.Count == 0)
        {
            return false;
        }
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        foreach (var address in addresses)
        {
            address.LineUserId = lineUserId;
            address.DateModified = now;
        }
        return await Db.SaveChangesAsync() > 0;
    }
}
