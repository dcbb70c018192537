/*
 * One company as returned by the companies list, read with Newtonsoft.Json through the camelCase
 * names given in JsonProperty.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Models;

// A company of a Business Central tenant (api/v2.0/companies).
public class D365Company
{
    /// <summary>
    /// Kept as a string, so no GUID parsing happens on read.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("systemVersion")]
    public string SystemVersion { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("displayName")]
    public string DisplayName { get; set; }

    [JsonProperty("businessProfileId")]
    public string BusinessProfileId { get; set; }
}
