/*
 * Maps one Lazada order item from its snake_case JSON names to PascalCase properties through
 * Newtonsoft attributes.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// One item of Lazada /order/items/get.
public class LazadaOrderItem
{
    /// <summary>
    /// OrderItemId identifies the item itself, and OrderId the order it belongs to.
    /// </summary>
    [JsonProperty("order_item_id")]
    public long OrderItemId { get; set; }
    [JsonProperty("order_id")]
    public long OrderId { get; set; }
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("sku")]
    public string Sku { get; set; }
    [JsonProperty("shop_sku")]
    public string ShopSku { get; set; }
    [JsonProperty("variation")]
    public string Variation { get; set; }
    [JsonProperty("status")]
    public string Status { get; set; }
    [JsonProperty("currency")]
    public string Currency { get; set; }
    /// <summary>
    /// Unlike the text amounts of Header, money fields here are decimal, so Newtonsoft converts
    /// JSON numbers and numeric strings directly; a null or non-numeric value makes deserialization
    /// throw.
    /// </summary>
    [JsonProperty("item_price")]
    public decimal ItemPrice { get; set; }
    [JsonProperty("paid_price")]
    public decimal PaidPrice { get; set; }
    [JsonProperty("tax_amount")]
    public decimal TaxAmount { get; set; }
    [JsonProperty("voucher_amount")]
    public decimal VoucherAmount { get; set; }
    [JsonProperty("shipping_amount")]
    public decimal ShippingAmount { get; set; }
    [JsonProperty("voucher_seller")]
    public decimal VoucherSeller { get; set; }
    [JsonProperty("voucher_platform")]
    public decimal VoucherPlatform { get; set; }
}
