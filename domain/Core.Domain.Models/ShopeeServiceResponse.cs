using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// Common envelope of the Shopee Open API v2 replies.
public class ShopeeServiceResponse<T>
{
    [JsonProperty("request_id")]
    public string RequestId { get; set; }
    [JsonProperty("error")]
    public string Error { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("response")]
    public T Response { get; set; }
}
