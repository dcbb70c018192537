/*
 * Buyer identity and main address fields only; smaller than Customer, with no email, phone or
 * finer address parts such as street or village.
 */
namespace valdaRia.Domain.Core.Models;

// The buyer block of a document.
public class CustomerDetail
{
    /// <summary>
    /// BuyerNo, BuyerTaxNo and BuyerName use the same names as the buyer fields of
    /// JobTaskDetailManualDto.
    /// </summary>
    public string BuyerNo { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string TaxIdSchemeId { get; set; }
    public string BuildingNumber { get; set; }
    public string Address1 { get; set; }
    public string SubDistrictCode { get; set; }
    public string DistrictCode { get; set; }
    public string ProvinceCode { get; set; }
    public string CountryCode { get; set; }
    public string PostCode { get; set; }
}
