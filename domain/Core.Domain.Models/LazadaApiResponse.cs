using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// Common envelope of the Lazada Open API replies. Code "0" is success.
public class LazadaApiResponse<T>
{
    [JsonProperty("code")]
    public string Code { get; set; }
    [JsonProperty("type")]
    public string Type { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; }
    [JsonProperty("request_id")]
    public string RequestId { get; set; }
    [JsonProperty("data")]
    public T Data { get; set; }
}
