/*
 * Maps the snake_case token reply through JsonProperty names; ExpiresIn and ExtExpiresIn are
 * lifetimes in seconds.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

// Microsoft identity platform token response.
public class D365AuthResponseModel
{
    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonProperty("ext_expires_in")]
    public int ExtExpiresIn { get; set; }

    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
}
