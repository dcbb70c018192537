using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// A buyer of a company, keyed by the buyer's tax id and the company code.
[PrimaryKey(nameof(TaxId), nameof(CompanyCode))]
public class Customer
{
    public string TaxId { get; set; }
    public string CompanyCode { get; set; }
    // Code of the seller company profile the buyer was last seen with.
    public string CompanyProfile { get; set; }
    public string CustomerName { get; set; }
    public string TaxIdSchemeId { get; set; }
    public string EmailAddress { get; set; }
    public string PhoneNumber { get; set; }
    public string BuildingNumber { get; set; }
    public string BuildingName { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string Alley { get; set; }
    public string Village { get; set; }
    public string VillageNumber { get; set; }
    public string Street { get; set; }
    public string SubDistrictCode { get; set; }
    public string DistrictCode { get; set; }
    public string ProvinceCode { get; set; }
    public string PostCode { get; set; }
    public string CountryCode { get; set; }
    // Culture code, e.g. "th-TH".
    public string LanguageCode { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
}
