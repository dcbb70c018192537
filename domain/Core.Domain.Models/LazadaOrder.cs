/*
 * Holds one Lazada order as Newtonsoft.Json reads it from the data member of LazadaApiResponse;
 * JsonProperty maps each key, and two nested LazadaAddress objects carry the billing and shipping
 * addresses.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// Reply data of Lazada /order/get.
public class LazadaOrder
{
    [JsonProperty("order_id")]
    public long OrderId { get; set; }
    [JsonProperty("order_number")]
    public long OrderNumber { get; set; }
    /// <summary>
    /// Created and updated times stay as the raw text of the reply; no date parsing happens here.
    /// </summary>
    [JsonProperty("created_at")]
    public string CreatedAt { get; set; }
    [JsonProperty("updated_at")]
    public string UpdatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a reply that omits statuses still gives an empty collection
    /// rather than null.
    /// </summary>
    [JsonProperty("statuses")]
    public List<string> Statuses { get; set; } = new List<string>();
    [JsonProperty("items_count")]
    public int ItemsCount { get; set; }
    /// <summary>
    /// Price, ShippingFee and Voucher are separate decimal figures, and no total is computed here.
    /// </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }
    [JsonProperty("shipping_fee")]
    public decimal ShippingFee { get; set; }
    [JsonProperty("voucher")]
    public decimal Voucher { get; set; }
    [JsonProperty("payment_method")]
    public string PaymentMethod { get; set; }
    [JsonProperty("customer_first_name")]
    public string CustomerFirstName { get; set; }
    [JsonProperty("customer_last_name")]
    public string CustomerLastName { get; set; }
    [JsonProperty("tax_code")]
    public string TaxCode { get; set; }
    [JsonProperty("branch_number")]
    public string BranchNumber { get; set; }
    [JsonProperty("remarks")]
    public string Remarks { get; set; }
    [JsonProperty("address_billing")]
    public LazadaAddress AddressBilling { get; set; }
    [JsonProperty("address_shipping")]
    public LazadaAddress AddressShipping { get; set; }
}
