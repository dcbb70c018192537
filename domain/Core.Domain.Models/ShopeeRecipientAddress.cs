/*
 * Delivery address of a Shopee order, read from recipient_address.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

public class ShopeeRecipientAddress
{
    [JsonProperty("name")]
    public string Name { get; set; }
    [JsonProperty("phone")]
    public string Phone { get; set; }
    /// <summary>
    /// FullAddress is kept beside the split parts town, district, city, state and region; nothing
    /// here builds one from the others.
    /// </summary>
    [JsonProperty("full_address")]
    public string FullAddress { get; set; }
    [JsonProperty("town")]
    public string Town { get; set; }
    [JsonProperty("district")]
    public string District { get; set; }
    [JsonProperty("city")]
    public string City { get; set; }
    [JsonProperty("state")]
    public string State { get; set; }
    [JsonProperty("region")]
    public string Region { get; set; }
    [JsonProperty("zipcode")]
    public string Zipcode { get; set; }
}
