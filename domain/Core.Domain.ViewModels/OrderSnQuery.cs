/*
 * One order number, sent as "order_sn" inside a ShopeeQuery list.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

public class OrderSnQuery
{
    [JsonProperty("order_sn")]
    public string OrderSn { get; set; }
}
