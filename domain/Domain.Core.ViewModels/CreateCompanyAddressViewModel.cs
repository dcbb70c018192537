/*
 * Plain strings only. Province, district and sub-district travel as codes rather than names, and
 * the company name and first address line each have an English twin.
 */
namespace valdaRia.Domain.Core.ViewModels;

// The head-office profile sent with a new tenant.
public class CreateCompanyAddressViewModel
{
    /// <summary>
    /// Nullable, so a profile sent without a tenant id carries null.
    /// </summary>
    public Guid? TenantId { get; set; }
    public string CompanyNameEn { get; set; }
    public string BranchNo { get; set; }
    public string BuildingNumber { get; set; }
    public string BuildingName { get; set; }
    public string Address1 { get; set; }
    public string Address1En { get; set; }
    public string Alley { get; set; }
    public string Village { get; set; }
    public string VillageNumber { get; set; }
    public string Street { get; set; }
    public string ProvinceCode { get; set; }
    public string DistrictCode { get; set; }
    public string SubDistrictCode { get; set; }
    public string PostCode { get; set; }
    public string PhoneNumber { get; set; }
    public string FaxNumber { get; set; }
    public string Email { get; set; }
}
