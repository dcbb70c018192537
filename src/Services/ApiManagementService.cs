/*
 * Calls a remote management REST API to read a user, read a user's secrets, or create a user for a
 * company. Every request is built by CreateApiRequest, which joins the configured address, the
 * resource path and the configured version query, and adds a SharedAccessSignature authorization
 * header. GenerateSasToken keeps the token and its expiry in instance fields, so every call on the
 * same instance reuses one token until ten days have passed. Any non-success response yields null
 * instead of an exception.
 */
using valdaRia.Core.Application.Models;
using valdaRia.Core.Application.Settings;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using valdaRia.Domain.Core.Helpers;
using valdaRia.Domain.Core.Settings;
using System.Runtime;

namespace valdaRia.Core.Application.Services;

public class ApiManagementService
{
    /// <summary>
    /// Token layout: identity, expiry in round-trip "o" format, and Base64 signature, joined by
    /// '&amp;'.
    /// </summary>
    private const string SasTokenFormat = "{0}&{1:o}&{2}";
    private const string TokenIdentity = "integration";
    private const string UserIdentityFormat = "valdaria-openapi-client-{0}";
    private const string UserEmailFormat = "openapi-client+{0}@mail.example";
    private const string UserLastName = "valdaRia Open API";
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IOptions<ApiManagementSettings> apiManagementSettingsOption;
    private string accessToken;
    /// <summary>
    /// Each access asks the factory for a new client under the name "ApiManagementService".
    /// </summary>
    private HttpClient HttpClient => httpClientFactory.CreateClient("ApiManagementService");
    /// <summary>
    /// MinValue makes the first GenerateSasToken call build a token.
    /// </summary>
    private DateTime expiresAt = DateTime.MinValue;

    public ApiManagementService(IHttpClientFactory httpClientFactory, IOptions<ApiManagementSettings> apiManagementSettingsOption)
    {
        this.httpClientFactory = httpClientFactory;
        this.apiManagementSettingsOption = apiManagementSettingsOption;
    }

    public async Task<ApiMgmtSecrets> GetUserSecrets(string user)
    {
        // No separator is added before "listSecrets", so user must already end with one.
        using var req = this.CreateApiRequest($"{user}listSecrets", HttpMethod.Get);
        using var res = await this.HttpClient.SendAsync(req);
        if (!res.IsSuccessStatusCode)
            return null;
        return JObject.Parse(await res.Content.ReadAsStringAsync()).ToObject<ApiMgmtSecrets>();
    }
    public async Task<ApiMgmtUser> GetUser(string identity)
    {
        // The identity string is used as the whole resource path.
        using var req = this.CreateApiRequest($"{identity}", HttpMethod.Get);
        using var res = await this.HttpClient.SendAsync(req);
        if (!res.IsSuccessStatusCode)
            return null;
        return JObject.Parse(await res.Content.ReadAsStringAsync()).ToObject<ApiMgmtUser>();
    }
    public async Task<ApiMgmtUser> NewUser(string companyCode)
    {
        // For example, company code "ABC" gives identity "valdaria-openapi-client-ABC".
        string userIdentity = string.Format(UserIdentityFormat, companyCode);
        string userEmail = string.Format(UserEmailFormat, companyCode);
        ApiMgmtUser apiMgmtUser = new()
        {
            Properties = new ApiMgmtUserProperties
            {
                FirstName = companyCode,
                LastName = UserLastName,
                Email = userEmail
            }
        };
        // The path depends only on the company code, so repeated calls for one code send PUT to
        // the same user resource.
        string resource = $"users/{userIdentity}";
        using var req = this.CreateApiRequest(resource, HttpMethod.Put);
        req.Content = apiMgmtUser.ToJsonStringContent();
        using var res = await this.HttpClient.SendAsync(req);
        if (!res.IsSuccessStatusCode)
            return null;
        return JObject.Parse(await res.Content.ReadAsStringAsync()).ToObject<ApiMgmtUser>();
    }

    private HttpRequestMessage CreateApiRequest(string resource, HttpMethod method)
    {
        string delimiter;
        // A path with an existing query gets the version appended with '&', otherwise with '?';
        // "users/x" becomes "users/x?" followed by ApiVersion.
        if (resource.Contains('?')) delimiter = "&";
        else delimiter = "?";
        // Address and ApiVersion are inserted as they stand, so Address must end with '/' and
        // ApiVersion must hold the whole query pair.
        string url = $"{apiManagementSettingsOption.Value.Address}" + resource + $"{delimiter}{apiManagementSettingsOption.Value.ApiVersion}";
        HttpRequestMessage req = new(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("SharedAccessSignature", GenerateSasToken()) }
        };

        return req;
    }

    //API MGMT Token
    //See https://docs.microsoft.com/en-us/rest/api/apimanagement/generatetoken/generatetoken
    private string GenerateSasToken()
    {
        //Re-use existing token before its expiry
        if (DateTime.UtcNow < this.expiresAt)
            return accessToken;
        var sasKey = this.apiManagementSettingsOption.Value.EncryptionKey;
        // The expiry is set before signing so the signed string and the token carry the same
        // instant.
        this.expiresAt = DateTime.UtcNow.AddDays(10);
        using var hasher = new HMACSHA512(Encoding.UTF8.GetBytes(sasKey));
        // The signed string is the identity, a newline, then the expiry in invariant ISO "O"
        // format.
        var sasValue = $"{TokenIdentity}\n{expiresAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)}";
        var hashedSasValue = Convert.ToBase64String(hasher.ComputeHash(Encoding.UTF8.GetBytes(sasValue)));
        // The signature is HMAC-SHA512, keyed with the UTF-8 bytes of EncryptionKey, over
        // sasValue.
        this.accessToken = string.Format(SasTokenFormat,
            TokenIdentity, this.expiresAt, hashedSasValue);

        return accessToken;
    }
}
