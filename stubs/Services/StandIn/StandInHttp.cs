// Stand-in web server for the outside servers: helpers shared by the stand-in endpoints
// (reading JSON/form bodies, writing JSON answers, bearer tokens).
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace valdaRia.Stubs.Services.StandIn;

internal static class StandInHttp
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false },
        },
        NullValueHandling = NullValueHandling.Include,
    };

    /// <summary>Serializes with camelCase names; [JsonProperty] names and JObject keys stay as given.</summary>
    public static IResult Json(object value, int statusCode = StatusCodes.Status200OK)
        => Results.Content(JsonConvert.SerializeObject(value, Settings), "application/json", Encoding.UTF8, statusCode);

    public static async Task<string> ReadBodyAsync(HttpRequest request)
    {
        request.EnableBuffering();
        request.Body.Position = 0;
        using var reader = new StreamReader(request.Body, Encoding.UTF8, leaveOpen: true);
        var body = await reader.ReadToEndAsync();
        request.Body.Position = 0;
        return body;
    }

    /// <summary>The JSON object body, or null when the body is empty or not a JSON object.</summary>
    public static async Task<JObject> ReadJsonAsync(HttpRequest request)
    {
        var body = await ReadBodyAsync(request);
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JToken.Parse(body) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task<Dictionary<string, string>> ReadFormAsync(HttpRequest request)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!request.HasFormContentType)
        {
            return result;
        }

        var form = await request.ReadFormAsync();
        foreach (var field in form)
        {
            result[field.Key] = field.Value.ToString();
        }

        return result;
    }

    /// <summary>The token of an "Authorization: Bearer x" header (scheme matched without case), or null.</summary>
    public static string BearerToken(HttpRequest request)
    {
        foreach (var value in request.Headers.Authorization)
        {
            if (value != null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = value["Bearer ".Length..].Trim();
                return token.Length == 0 ? null : token;
            }
        }

        return null;
    }

    public static string Header(HttpRequest request, string name)
    {
        var value = request.Headers[name].ToString();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Reads a property without regard to the case of its name.</summary>
    public static JToken Get(JObject json, string name)
        => json?.GetValue(name, StringComparison.OrdinalIgnoreCase);

    public static string GetString(JObject json, string name)
    {
        var token = Get(json, name);
        return token == null || token.Type == JTokenType.Null ? null : token.ToString();
    }

    /// <summary>JSON of any object as Newtonsoft writes it by default (JsonProperty names respected).</summary>
    public static JObject ToJObject(object value)
        => value switch
        {
            null => null,
            JObject json => (JObject)json.DeepClone(),
            string text => JObject.Parse(text),
            _ => JObject.FromObject(value),
        };

    public static string NewToken() => Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()
        + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();

    public static string NewRequestId() => Guid.NewGuid().ToString("N");
}
