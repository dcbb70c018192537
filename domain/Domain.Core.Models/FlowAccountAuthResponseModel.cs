/*
 * Binds the snake_case keys of a client-credentials token reply to C# properties through
 * Newtonsoft.Json's JsonProperty attributes; per OAuth 2.0, expires_in is a lifetime in seconds.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

// FlowAccount client-credentials token response.
public class FlowAccountAuthResponseModel
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
