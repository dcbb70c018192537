/*
 * Serializes with Newtonsoft.Json and drops null members, so a null property produces no key at
 * all instead of a null value.
 */
using Newtonsoft.Json;

namespace valdaRia.Domain.Core.Helpers;

// JSON serialization that leaves out null members.
public static class JsonConvertNoNull
{
    /// <summary>
    /// Created once and reused by every call.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    public static string SerializeObject(object value, Formatting formatting = Formatting.None)
    {
        return JsonConvert.SerializeObject(value, formatting, Settings);
    }
}
