// Stand-in web server for the outside servers: the sign-in endpoints (Microsoft login, FlowAccount
// token, password-grant token). Plain token issuers: a token for the given client, recorded here.
// Client secrets / user passwords are checked only for clients / users a test registered.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace valdaRia.Stubs.Services.StandIn;

/// <summary>
/// Issues random access tokens from three form-posted token endpoints and keeps each one so Find
/// can return it until it expires. Each endpoint first checks the grant type and the client through
/// CheckClient; the password endpoint then checks the user. Secrets and passwords are compared only
/// for clients and users that were registered, and one lock guards all of this state.
/// </summary>
public class SignInStandIn
{
    public const string MicrosoftLogin = "MicrosoftLogin";
    public const string FlowAccount = "FlowAccount";
    public const string Password = "Password";

    private readonly object gate = new();
    private readonly Dictionary<string, string> clientSecrets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> userPasswords = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<IssuedToken> tokens = new();

    /// <summary>From now on a token for this client needs this secret.</summary>
    public void RegisterClient(string clientId, string clientSecret)
    {
        lock (gate) { clientSecrets[clientId] = clientSecret; }
    }

    /// <summary>From now on a password-grant token for this user needs this password.</summary>
    public void RegisterUser(string username, string password)
    {
        lock (gate) { userPasswords[username] = password; }
    }

    public IReadOnlyList<IssuedToken> Tokens
    {
        get { lock (gate) { return tokens.ToList(); } }
    }

    /// <summary>The token as issued, or null when it is unknown or expired.</summary>
    public IssuedToken Find(string accessToken, string issuer = null)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            return null;
        }

        lock (gate)
        {
            return tokens.FirstOrDefault(t => t.AccessToken == accessToken
                && (issuer == null || t.Issuer == issuer)
                && t.ExpiresAt > DateTimeOffset.UtcNow);
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            clientSecrets.Clear();
            userPasswords.Clear();
            tokens.Clear();
        }
    }

    internal void Map(IEndpointRouteBuilder app)
    {
        // Microsoft identity platform, client-credentials grant.
        app.MapPost("/microsoftlogin/{tenantId}/oauth2/v2.0/token", async (string tenantId, HttpRequest request) =>
        {
            var form = await StandInHttp.ReadFormAsync(request);
            var error = CheckClient(form, "client_credentials");
            if (error != null)
            {
                return error;
            }

            // The token is a random hex string, not the JWT the Microsoft identity platform
            // issues. Neither tenantId nor a scope is checked.
            var token = Issue(MicrosoftLogin, form, tenantId, null, TimeSpan.FromSeconds(3599));
            return StandInHttp.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["expires_in"] = 3599,
                ["ext_expires_in"] = 3599,
                ["access_token"] = token.AccessToken,
            });
        });

        // FlowAccount OpenID, client-credentials grant.
        app.MapPost("/flowaccount/token", async (HttpRequest request) =>
        {
            var form = await StandInHttp.ReadFormAsync(request);
            var error = CheckClient(form, "client_credentials");
            if (error != null)
            {
                return error;
            }

            var token = Issue(FlowAccount, form, null, null, TimeSpan.FromDays(1));
            return StandInHttp.Json(new Dictionary<string, object>
            {
                ["access_token"] = token.AccessToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = 86400,
            });
        });

        // Identity server token endpoint, password grant (AppSettings.AddressGetToken).
        app.MapPost("/identity/connect/token", async (HttpRequest request) =>
        {
            var form = await StandInHttp.ReadFormAsync(request);
            var error = CheckClient(form, "password");
            if (error != null)
            {
                return error;
            }

            form.TryGetValue("username", out var username);
            form.TryGetValue("password", out var password);
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return OAuthError("invalid_request", "username and password are required.", StatusCodes.Status400BadRequest);
            }

            lock (gate)
            {
                if (userPasswords.TryGetValue(username, out var expected) && expected != password)
                {
                    return OAuthError("invalid_grant", "invalid_username_or_password", StatusCodes.Status400BadRequest);
                }
            }

            var token = Issue(Password, form, null, username, TimeSpan.FromHours(1));
            return StandInHttp.Json(new Dictionary<string, object>
            {
                ["access_token"] = token.AccessToken,
                ["expires_in"] = 3600,
                ["token_type"] = "Bearer",
                ["scope"] = token.Scope,
            });
        });
    }

    private IResult CheckClient(Dictionary<string, string> form, string grantType)
    {
        form.TryGetValue("grant_type", out var givenGrant);
        if (givenGrant != grantType)
        {
            return OAuthError("unsupported_grant_type", $"grant_type must be {grantType}.", StatusCodes.Status400BadRequest);
        }

        form.TryGetValue("client_id", out var clientId);
        form.TryGetValue("client_secret", out var clientSecret);
        if (string.IsNullOrEmpty(clientId))
        {
            return OAuthError("invalid_client", "client_id is required.", StatusCodes.Status401Unauthorized);
        }

        lock (gate)
        {
            // An unregistered client gets a token with any secret, unlike the Microsoft identity
            // platform, which answers invalid_client for an unknown client.
            if (clientSecrets.TryGetValue(clientId, out var expected) && expected != clientSecret)
            {
                return OAuthError("invalid_client", "Invalid client secret.", StatusCodes.Status401Unauthorized);
            }
        }

        return null;
    }

    private IssuedToken Issue(string issuer, Dictionary<string, string> form, string tenantId, string username, TimeSpan lifetime)
    {
        form.TryGetValue("grant_type", out var grantType);
        form.TryGetValue("client_id", out var clientId);
        form.TryGetValue("scope", out var scope);
        var now = DateTimeOffset.UtcNow;
        var token = new IssuedToken
        {
            Issuer = issuer,
            AccessToken = StandInHttp.NewToken(),
            GrantType = grantType,
            ClientId = clientId,
            TenantId = tenantId,
            Username = username,
            Scope = scope,
            IssuedAt = now,
            ExpiresAt = now + lifetime,
        };

        lock (gate) { tokens.Add(token); }
        return token;
    }

    private static IResult OAuthError(string error, string description, int statusCode)
        => StandInHttp.Json(new Dictionary<string, object>
        {
            ["error"] = error,
            ["error_description"] = description,
        }, statusCode);
}
