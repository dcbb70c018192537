/*
 * Buyer of a document: ids, name, address parts and contacts, all held as strings.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class HBuyerTradeParty
{
    public string Id { get; set; }
    public string TaxId { get; set; }
    public string TaxIdSchemeId { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The address is split into building, alley, village, street and subdivision parts plus two
    /// free lines; nothing here joins them.
    /// </summary>
    public string BuildingNumber { get; set; }
    public string BuildingName { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string Alley { get; set; }
    public string Village { get; set; }
    public string VillageNo { get; set; }
    public string Street { get; set; }
    public string CitySubDivisionName { get; set; }
    public string CityName { get; set; }
    public string CountrySubDivisionName { get; set; }
    /// <summary>
    /// CountryId and Postcode are text, so leading zeros stay as given.
    /// </summary>
    public string CountryId { get; set; }
    public string Postcode { get; set; }
    public string PhoneNumber { get; set; }
    public string EmailAddress { get; set; }
}
