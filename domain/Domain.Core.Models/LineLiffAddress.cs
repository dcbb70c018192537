/*
 * Entity for a saved buyer address holding tax id, branch, contact details, and province, district
 * and sub-district. Each place is stored both as a code and as a name, so the entry can be shown
 * without joining the place tables.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// Address book entry of a LINE user; a guest entry (no LineUserId yet) is linked later by GuestGuId.
public class LineLiffAddress
{
    [Key]
    public long AddressId { get; set; }
    public string LineUserId { get; set; }
    public Guid? GuestGuId { get; set; }
    public string CustomerName { get; set; }
    public string TaxId { get; set; }
    public string TaxSchemeId { get; set; }
    public string BranchNo { get; set; }
    public string EmailAddress { get; set; }
    public string PhoneNumber { get; set; }
    public string Address1 { get; set; }
    public string ProvinceCode { get; set; }
    public string ProvinceName { get; set; }
    public string DistrictCode { get; set; }
    public string DistrictName { get; set; }
    public string SubdistrictCode { get; set; }
    public string SubdistrictName { get; set; }
    public string PostCode { get; set; }
    /// <summary>
    /// Flags the entry to prefer among a user's saved addresses.
    /// </summary>
    public bool IsDefault { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
}
