// Stand-in web server for the outside servers: the Gofive Core integration API (LINE tenant of a
// LIFF id, FlowAccount cron settings). Answers only from the settings a test or the JSON file gave.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class GofiveCoreStandIn
{
    public const string ApiKeyHeader = "X-API-KEY-INTEGRATION-CONTROLLER";

    private readonly object gate = new();
    private readonly Dictionary<string, List<JObject>> lineTenants = new(StringComparer.Ordinal);
    private readonly List<JObject> flowAccountSettings = new();

    /// <summary>When set, the X-API-KEY-INTEGRATION-CONTROLLER header must equal it (else 401).</summary>
    public string ApiKey { get; set; }

    /// <summary>Adds a LINE integration setting (shape of LineIntegrationSetting) under a LIFF id.</summary>
    public void AddLineIntegration(string lineLiff, object setting)
    {
        var json = StandInHttp.ToJObject(setting);
        lock (gate)
        {
            if (!lineTenants.TryGetValue(lineLiff, out var list))
            {
                lineTenants[lineLiff] = list = new List<JObject>();
            }

            list.Add(json);
        }
    }

    /// <summary>Adds a FlowAccount link (shape of FlowAccountIntegrationSetting, with its cronHour).</summary>
    public void AddFlowAccountSetting(object setting)
    {
        var json = StandInHttp.ToJObject(setting);
        lock (gate) { flowAccountSettings.Add(json); }
    }

    public void Reset()
    {
        lock (gate)
        {
            lineTenants.Clear();
            flowAccountSettings.Clear();
        }

        ApiKey = null;
    }

    /// <summary>{"lineTenants": {"liffId": [setting, ...]}, "flowAccountSettings": [setting, ...]}</summary>
    internal void Load(JObject section)
    {
        if (StandInHttp.Get(section, "apiKey") is JValue apiKey)
        {
            ApiKey = apiKey.ToString();
        }

        if (StandInHttp.Get(section, "lineTenants") is JObject tenants)
        {
            foreach (var tenant in tenants.Properties())
            {
                foreach (var setting in tenant.Value.OfType<JObject>())
                {
                    AddLineIntegration(tenant.Name, setting);
                }
            }
        }

        if (StandInHttp.Get(section, "flowAccountSettings") is JArray settings)
        {
            foreach (var setting in settings.OfType<JObject>())
            {
                AddFlowAccountSetting(setting);
            }
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/gofivecore/v1/Integration/line/tenant/{lineLiff}", (HttpRequest request, string lineLiff) =>
        {
            if (!Authorized(request))
            {
                return Unauthorized();
            }

            List<JObject> found;
            lock (gate)
            {
                found = lineTenants.TryGetValue(lineLiff, out var list) ? list.Select(j => (JObject)j.DeepClone()).ToList() : new List<JObject>();
            }

            return found.Count == 0 ? Results.NoContent() : Answer(found);
        });

        app.MapGet("/gofivecore/v1/Integration/flow-account/cron-setting/{hour:int}", (HttpRequest request, int hour) =>
        {
            if (!Authorized(request))
            {
                return Unauthorized();
            }

            List<JObject> found;
            lock (gate)
            {
                found = flowAccountSettings
                    .Where(s => StandInHttp.Get(s, "cronHour") is JValue value && value.Type == JTokenType.Integer && value.Value<int>() == hour)
                    .Select(j => (JObject)j.DeepClone())
                    .ToList();
            }

            return found.Count == 0 ? Results.NoContent() : Answer(found);
        });
    }

    private bool Authorized(HttpRequest request)
        => string.IsNullOrEmpty(ApiKey) || StandInHttp.Header(request, ApiKeyHeader) == ApiKey;

    private static IResult Unauthorized()
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["status"] = new Dictionary<string, object> { ["code"] = "401", ["description"] = "Unauthorized" },
            ["data"] = null,
        }, StatusCodes.Status401Unauthorized);

    private static IResult Answer(List<JObject> data)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["status"] = new Dictionary<string, object> { ["code"] = "1000", ["description"] = "Success" },
            ["data"] = data,
        });
}
