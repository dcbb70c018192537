using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// Body of get_buyer_invoice_info: one query per order number.
public class ShopeeQuery
{
    [JsonProperty("queries")]
    public List<OrderSnQuery> Queries { get; set; } = new List<OrderSnQuery>();
}
