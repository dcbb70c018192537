/*
 * One line of a Shopee order's item_list, mapped key by key through JsonProperty.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

public class ShopeeOrderItem
{
    [JsonProperty("item_id")]
    public long ItemId { get; set; }
    [JsonProperty("item_name")]
    public string ItemName { get; set; }
    [JsonProperty("item_sku")]
    public string ItemSku { get; set; }
    /// <summary>
    /// ModelId and both model prices are nullable and read as null when absent, while
    /// ModelQuantityPurchased is an int and reads as 0.
    /// </summary>
    [JsonProperty("model_id")]
    public long? ModelId { get; set; }
    [JsonProperty("model_name")]
    public string ModelName { get; set; }
    [JsonProperty("model_sku")]
    public string ModelSku { get; set; }
    [JsonProperty("model_quantity_purchased")]
    public int ModelQuantityPurchased { get; set; }
    [JsonProperty("model_original_price")]
    public decimal? ModelOriginalPrice { get; set; }
    [JsonProperty("model_discounted_price")]
    public decimal? ModelDiscountedPrice { get; set; }
}
