/*
 * The buyer's tax invoice data from Shopee: name, contacts, tax id, branch and an address split
 * into district, city, province and postcode, every field kept as text.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

public class ShopeeBuyerInvoiceDetail
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("email")]
    public string Email { get; set; }
    [JsonProperty("phone_number")]
    public string PhoneNumber { get; set; }
    /// <summary>
    /// TaxId and BranchCode arrive as two fields, unlike HSellerTradeParty.TaxId, which holds both
    /// in one 18-character string.
    /// </summary>
    [JsonProperty("tax_id")]
    public string TaxId { get; set; }
    [JsonProperty("branch_code")]
    public string BranchCode { get; set; }
    [JsonProperty("address")]
    public string Address { get; set; }
    [JsonProperty("district")]
    public string District { get; set; }
    [JsonProperty("city")]
    public string City { get; set; }
    [JsonProperty("province")]
    public string Province { get; set; }
    [JsonProperty("postcode")]
    public string Postcode { get; set; }
}
