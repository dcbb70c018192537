/*
 * Billing or shipping address of a Lazada order, read by Newtonsoft.Json from the address_billing
 * and address_shipping objects of the order reply; each JsonProperty names the snake_case key its
 * property maps.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

public class LazadaAddress
{
    [JsonProperty("first_name")]
    public string FirstName { get; set; }
    [JsonProperty("last_name")]
    public string LastName { get; set; }
    [JsonProperty("phone")]
    public string Phone { get; set; }
    /// <summary>
    /// Address1 to Address5 stay separate keys, and nothing here joins them into one line.
    /// </summary>
    [JsonProperty("address1")]
    public string Address1 { get; set; }
    [JsonProperty("address2")]
    public string Address2 { get; set; }
    [JsonProperty("address3")]
    public string Address3 { get; set; }
    [JsonProperty("address4")]
    public string Address4 { get; set; }
    [JsonProperty("address5")]
    public string Address5 { get; set; }
    [JsonProperty("city")]
    public string City { get; set; }
    [JsonProperty("post_code")]
    public string PostCode { get; set; }
    [JsonProperty("country")]
    public string Country { get; set; }
}
