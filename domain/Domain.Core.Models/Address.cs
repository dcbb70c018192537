namespace valdaRia.Domain.Core.Models;

// A LINE customer's address as stored in JSON on a document request; codes are filled from the
// names when missing.
public class Address
{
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
}
