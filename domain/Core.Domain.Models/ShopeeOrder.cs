/*
 * Shopee order read by Newtonsoft.Json from the order_list of a get_order_detail reply;
 * JsonProperty maps each snake_case key, and nested objects carry the recipient address and the
 * item list.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// One order of get_order_detail (with the optional fields ShopeeService asks for).
public class ShopeeOrder
{
    [JsonProperty("order_sn")]
    public string OrderSn { get; set; }
    [JsonProperty("order_status")]
    public string OrderStatus { get; set; }
    [JsonProperty("region")]
    public string Region { get; set; }
    [JsonProperty("currency")]
    public string Currency { get; set; }
    /// <summary>
    /// Create and update times are plain long values as sent; nothing here converts them to
    /// DateTime.
    /// </summary>
    [JsonProperty("create_time")]
    public long CreateTime { get; set; }
    [JsonProperty("update_time")]
    public long UpdateTime { get; set; }
    /// <summary>
    /// BuyerUserId and TotalAmount are nullable, so a reply that omits them gives null rather than
    /// 0.
    /// </summary>
    [JsonProperty("buyer_user_id")]
    public long? BuyerUserId { get; set; }
    [JsonProperty("buyer_username")]
    public string BuyerUsername { get; set; }
    [JsonProperty("total_amount")]
    public decimal? TotalAmount { get; set; }
    [JsonProperty("payment_method")]
    public string PaymentMethod { get; set; }
    [JsonProperty("note")]
    public string Note { get; set; }
    [JsonProperty("recipient_address")]
    public ShopeeRecipientAddress RecipientAddress { get; set; }
    /// <summary>
    /// Starts as an empty list, so an order with no item_list key still gives an empty collection.
    /// </summary>
    [JsonProperty("item_list")]
    public List<ShopeeOrderItem> ItemList { get; set; } = new List<ShopeeOrderItem>();
}
