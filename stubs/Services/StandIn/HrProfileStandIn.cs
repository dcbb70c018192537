// Stand-in web server for the outside servers: the HR (empeo) API "Profile" endpoint. Answers the
// profile (shape of CoreUserInfoModel) a test registered for the bearer token it is given.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace valdaRia.Stubs.Services.StandIn;

public class HrProfileStandIn
{
    private readonly object gate = new();
    private readonly Dictionary<string, JObject> profiles = new(StringComparer.Ordinal);

    /// <summary>Registers the profile of the user whose bearer token this is.</summary>
    public void SetProfile(string accessToken, object profile)
    {
        var json = StandInHttp.ToJObject(profile);
        lock (gate) { profiles[accessToken] = json; }
    }

    public bool RemoveProfile(string accessToken)
    {
        lock (gate) { return profiles.Remove(accessToken); }
    }

    public void Reset()
    {
        lock (gate) { profiles.Clear(); }
    }

    /// <summary>{"token": profile, ...}</summary>
    internal void Load(JObject section)
    {
        if (section == null)
        {
            return;
        }

        foreach (var profile in section.Properties().Where(p => p.Value is JObject))
        {
            SetProfile(profile.Name, profile.Value);
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/empeo/Profile", (HttpRequest request) =>
        {
            var token = StandInHttp.BearerToken(request);
            JObject profile = null;
            if (token != null)
            {
                lock (gate)
                {
                    profile = profiles.TryGetValue(token, out var found) ? (JObject)found.DeepClone() : null;
                }
            }

            return profile == null
                ? StandInHttp.Json(new Dictionary<string, object> { ["data"] = null, ["message"] = "Unauthorized" }, StatusCodes.Status401Unauthorized)
                : StandInHttp.Json(new Dictionary<string, object> { ["data"] = profile, ["message"] = "Success" });
        });
    }
}
