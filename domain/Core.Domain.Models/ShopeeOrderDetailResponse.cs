/*
 * Payload of a get_order_detail reply: the order list, empty when the key is missing.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

public class ShopeeOrderDetailResponse
{
    [JsonProperty("order_list")]
    public List<ShopeeOrder> OrderList { get; set; } = new List<ShopeeOrder>();
}
