/*
 * Manages stored integration scenarios that link a company to a Business Central company through a
 * sales-invoice webhook subscription. Each operation first gets an OAuth2 client-credentials token
 * from the Microsoft login endpoint. It then creates or deletes subscriptions over the Business
 * Central API and keeps the matching repository row in step with that remote state. Adding
 * subscribes before saving; updating removes the old subscription and re-subscribes only when the
 * scenario is active; deleting removes the row before unsubscribing. Failures are logged to
 * Exceptionless and returned as sentinel results (null, -1 or false) instead of being thrown, so
 * callers must check return values.
 */
using AutoMapper;
using Exceptionless;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using ZonedDateTime;

namespace valdaRia.Core.Application.Services;

public class D365IntegrationScenarioService : ID365IntegrationScenarioService
{
    private readonly IMapper _mapper;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfigurationRepository _configurationRepository;
    private readonly ID365IntegrationScenarioRepository _d365IntegrationScenarioRepository;

    public D365IntegrationScenarioService(
        IMapper mapper,
        IHttpClientFactory httpClientFactory,
        IConfigurationRepository configurationRepository,
        ID365IntegrationScenarioRepository d365IntegrationScenarioRepository)
    {
        _mapper = mapper;
        _httpClientFactory = httpClientFactory;
        _d365IntegrationScenarioRepository = d365IntegrationScenarioRepository;
        _configurationRepository = configurationRepository;
    }

    /// <summary>
    /// Returns the repository's scenarios for the company, or null when the repository throws, so
    /// only null marks a failure.
    /// </summary>
    public async Task<List<D365IntegrationScenario>?> GetByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken)
    {
        try
        {
            return await _d365IntegrationScenarioRepository.GetByCompanyCode(companyCode, cancellationToken);
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(companyCode, "Company Code")
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Creates the remote subscription first and only then saves the scenario, returning its
    /// IntegrationScenarioId. It returns -1 for a missing notification URL, no token, a rejected
    /// subscription, a failed save or any exception.
    /// </summary>
    public async Task<int> AddScenarioAsync(string companyCode, D365IntegrationScenarioRequestModel request, CancellationToken cancellationToken)
    {
        try
        {
            // The company profile code is encrypted and travels as the subscription's clientState.
            string clientState = EncryptionHelper.Encrypt(request.CompanyProfileCode);
            // The notification URL comes from configuration; without it no subscription can be
            // requested, so the method stops before asking for a token.
            string? apiPath = await _configurationRepository.GetValueByIdAsync(ConfigType.WebhookNotificationURL);
            if (string.IsNullOrEmpty(apiPath))
            {
                ExceptionlessClient.Default.CreateLog(nameof(UpdateScenarioAsync), $"D365 BC endpoint config not found", Exceptionless.Logging.LogLevel.Error)
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
                return -1;
            }

            D365AuthResponseModel token = await GetAccessTokenAsync(request.TenantId, request.ClientId, request.ClientSecret, cancellationToken);
            // A null token means blank credentials or an exception in the token call; an empty
            // AccessToken covers a reply that parsed but carried no token.
            if (token is null || string.IsNullOrEmpty(token.AccessToken))
            {
                return -1;
            }

            // The resource path embeds the Business Central company id, so the subscription covers
            // that company's sales invoices. For example, D365CompanyId abc gives
            // /api/v2.0/companies(abc)/salesInvoices.
            var hookContent = new StringContent(
                JsonConvert.SerializeObject(new D365WebhookRequestModel
                {
                    NotificationUrl = apiPath,
                    Resource = $"/api/v2.0/companies({request.D365CompanyId})/salesInvoices",
                    ClientState = clientState
                }),
                Encoding.UTF8,
                "application/json");
            var hookResponse = await AddSubscriptionAsync(hookContent, token.AccessToken);
            // The body is read before the status check so that a rejected request's error text can
            // be attached to the log.
            string hookString = await hookResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!hookResponse.IsSuccessStatusCode)
            {
                ExceptionlessClient.Default.CreateLog(nameof(AddScenarioAsync), $"Failed to create subscription - {companyCode}", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(hookString, "hookContent")
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
                return -1;
            }

            // The subscription id, ETag and expiry from the reply are copied onto the new row; the
            // ETag is needed later because removal sends it as If-Match.
            JObject hookObject = JObject.Parse(hookString);
            D365WebhookResponseModel? createSubscriptionResultObject = hookObject.ToObject<D365WebhookResponseModel>();

            D365IntegrationScenario newScenario = new()
            {
                TenantId = request.TenantId,
                ClientId = request.ClientId,
                ClientSecret = request.ClientSecret,
                CompanyCode = companyCode,
                CompanyProfileCode = request.CompanyProfileCode,
                SubscriptionId = createSubscriptionResultObject.SubscriptionId,
                D365CompanyId = request.D365CompanyId,
                ODataETag = createSubscriptionResultObject.ODataETag,
                SubscriptionDateExpired = createSubscriptionResultObject.ExpirationDateTime,
                InvoiceStatus = request.InvoiceStatus,
                DocumentType = request.DocumentType,
                IsAdditionalCreate = request.IsAdditionalCreate,
                AdditionalDocumentType = request.AdditionalDocumentType,
                IsActive = request.IsActive,
                DateCreated = ZonedDateTimeHelper.Now,
            };

            // Add only stages the entity; nothing is stored until SaveChangesAsync, whose count of
            // written rows decides success.
            _d365IntegrationScenarioRepository.Add(newScenario);
            int savedCount = await _d365IntegrationScenarioRepository.SaveChangesAsync();
            if (savedCount <= 0)
            {
                // The remote subscription already exists at this point, so its id is logged to let
                // it be found even though no row refers to it.
                ExceptionlessClient.Default.CreateLog(nameof(AddScenarioAsync), $"Failed to add after create subscription", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(newScenario.SubscriptionId, "subscriptionId")
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
                return -1;
            }

            // The id is read from the entity after saving.
            return newScenario.IntegrationScenarioId;
        }
        catch (Exception ex)
        {
            // request may be null here, hence the null-conditional access when logging.
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(companyCode, "Company Code")
                .AddObject(request?.D365CompanyId, "D365 Company ID")
                .Submit();
            return -1;
        }
    }

    /// <summary>
    /// Replaces a stored scenario with values from request, keeping its id and DateCreated. The
    /// remote subscription is always removed and is recreated only when request.IsActive is true.
    /// Returns true only when the final save writes at least one row.
    /// </summary>
    public async Task<bool> UpdateScenarioAsync(string companyCode, int scenarioId, D365IntegrationScenarioRequestModel request, CancellationToken cancellationToken)
    {
        try
        {
            string clientState = EncryptionHelper.Encrypt(request.CompanyProfileCode);
            // The lookup uses both the company code and the scenario id.
            D365IntegrationScenario scenario = await _d365IntegrationScenarioRepository.GetByScenarioId(companyCode, scenarioId, cancellationToken);

            D365AuthResponseModel token = await GetAccessTokenAsync(request.TenantId, request.ClientId, request.ClientSecret, cancellationToken);
            if (token is null || string.IsNullOrEmpty(token.AccessToken))
            {
                return false;
            }

            // Unlike AddScenarioAsync, this method fetches the token before it checks the
            // notification URL.
            string? apiPath = await _configurationRepository.GetValueByIdAsync(ConfigType.WebhookNotificationURL);
            if (string.IsNullOrEmpty(apiPath))
            {
                ExceptionlessClient.Default.CreateLog(nameof(UpdateScenarioAsync), $"Notification URL not found", Exceptionless.Logging.LogLevel.Error)
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
                return false;
            }

            // remove link first and re-subscribe when activate
            await RemoveSubscriptionAsync(token.AccessToken, scenario.ODataETag, scenario.SubscriptionId);

            // A fresh object carrying the existing key is passed to Update instead of editing the
            // loaded one. Its subscription fields stay at their defaults unless the active branch
            // fills them, so a deactivated scenario is stored without SubscriptionId, ODataETag or
            // expiry.
            D365IntegrationScenario newScenario = new()
            {
                IntegrationScenarioId = scenario.IntegrationScenarioId,
                TenantId = request.TenantId,
                ClientId = request.ClientId,
                ClientSecret = request.ClientSecret,
                CompanyCode = companyCode,
                CompanyProfileCode = request.CompanyProfileCode,
                D365CompanyId = request.D365CompanyId,
                InvoiceStatus = request.InvoiceStatus,

                DocumentType = request.DocumentType,
                IsAdditionalCreate = request.IsAdditionalCreate,
                AdditionalDocumentType = request.AdditionalDocumentType,
                IsActive = request.IsActive,

                DateCreated = scenario.DateCreated,
                DateModified = ZonedDateTimeHelper.Now
            };

            // Only an active scenario gets a new subscription, built the same way as in
            // AddScenarioAsync from the request's company id and encrypted profile code.
            if (request.IsActive)
            {
                var hookContent = new StringContent(
                    JsonConvert.SerializeObject(new D365WebhookRequestModel
                    {
                        NotificationUrl = apiPath,
                        Resource = $"/api/v2.0/companies({request.D365CompanyId})/salesInvoices",
                        ClientState = clientState
                    }),
                    Encoding.UTF8,
                    "application/json");
                var hookResponse = await AddSubscriptionAsync(hookContent, token.AccessToken);
                // AddSubscriptionAsync returns null when its call throws, so both null and a
                // non-success status land here.
                if (hookResponse is null || !hookResponse.IsSuccessStatusCode)
                {
                    ExceptionlessClient.Default.CreateLog(nameof(UpdateScenarioAsync), $"Failed to update after renew subscription", Exceptionless.Logging.LogLevel.Error)
                        .AddObject(request.D365CompanyId, "D365 Company ID")
                        .AddTags(LogTagGroup.D365BCScenario)
                        .Submit();
                    // The old subscription is already removed, so the scenario is stored as inactive.
                    newScenario.IsActive = false;
                    // The result of this save is not checked; false is returned either way.
                    _d365IntegrationScenarioRepository.Update(newScenario);
                    await _d365IntegrationScenarioRepository.SaveChangesAsync();
                    return false;
                }

                string hookString = await hookResponse.Content.ReadAsStringAsync(cancellationToken);
                JObject hookObject = JObject.Parse(hookString);
                D365WebhookResponseModel? createSubscriptionResultObject = hookObject.ToObject<D365WebhookResponseModel>();
                // The new ETag and id replace the old ones, so the next removal targets this
                // subscription.
                newScenario.ODataETag = createSubscriptionResultObject.ODataETag;
                newScenario.SubscriptionId = createSubscriptionResultObject.SubscriptionId;
                newScenario.SubscriptionDateExpired = createSubscriptionResultObject.ExpirationDateTime;
            }

            // Update and save run on both the active and the inactive path.
            _d365IntegrationScenarioRepository.Update(newScenario);
            int savedCount = await _d365IntegrationScenarioRepository.SaveChangesAsync();
            if (savedCount <= 0)
            {
                ExceptionlessClient.Default.CreateLog(nameof(UpdateScenarioAsync), $"Failed to update after renew subscription", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(newScenario.IntegrationScenarioId, "Scenario ID")
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(companyCode, "Company Code")
                .AddObject(request?.D365CompanyId, "D365 Company ID")
                .Submit();
            return false;
        }
    }

    /// <summary>
    /// Sets every scenario of a company active or inactive through UpdateScenarioAsync, collecting
    /// the ids that fail. Returns true only if none failed; for example, three scenarios with one
    /// failed update log that one id and return false.
    /// </summary>
    public async Task<bool> UpdateAllScenarioActivationAsync(string companyCode, bool isActive, CancellationToken cancellationToken)
    {
        try
        {
            List<int> failedIds = [];
            List<D365IntegrationScenario> scenarios = await _d365IntegrationScenarioRepository.GetByCompanyCode(companyCode, cancellationToken);
            foreach (D365IntegrationScenario scenario in scenarios)
            {
                // Deactivation skips scenarios that are already inactive. Activation processes
                // every scenario, including active ones, which are unsubscribed and re-subscribed.
                // For example, deactivating when two of three are active makes two update calls.
                if (isActive || scenario.IsActive)
                {
                    // The stored entity is mapped back to a request model, so its credentials and
                    // settings are resent unchanged apart from IsActive.
                    D365IntegrationScenarioRequestModel request = _mapper.Map<D365IntegrationScenarioRequestModel>(scenario);
                    request.IsActive = isActive;
                    // Calls run one after another, and a failure does not stop the loop.
                    if (!await UpdateScenarioAsync(companyCode, scenario.IntegrationScenarioId, request, cancellationToken))
                    {
                        failedIds.Add(scenario.IntegrationScenarioId);
                    }
                }
            }

            if (failedIds.Count != 0)
            {
                ExceptionlessClient.Default.CreateLog(nameof(UpdateAllScenarioActivationAsync), "Failed to update all scenario", Exceptionless.Logging.LogLevel.Error)
                    .AddTags(LogTagGroup.D365BCScenario)
                    .AddObject(companyCode, "companyCode")
                    .AddObject(failedIds, "failed scenario id")
                    .Submit();
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(companyCode, "Company Code")
                .Submit();
            return false;
        }
    }

    /// <summary>
    /// Loads the scenario, gets a token from its stored credentials and hands both to the other
    /// overload. Returns false when the scenario is missing, no token is obtained or anything
    /// throws.
    /// </summary>
    public async Task<bool> DeleteScenarioAsync(string companyCode, int scenarioId, CancellationToken cancellationToken)
    {
        try
        {
            D365IntegrationScenario scenario = await _d365IntegrationScenarioRepository.GetByScenarioId(companyCode, scenarioId, cancellationToken);
            if (scenario is null)
            {
                return false;
            }

            D365AuthResponseModel token = await GetAccessTokenAsync(scenario, cancellationToken);
            if (token is null || string.IsNullOrEmpty(token.AccessToken))
            {
                return false;
            }

            return await DeleteScenarioAsync(token, scenario, cancellationToken);
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(companyCode, "Company Code")
                .AddObject(scenarioId, "Scenario ID")
                .Submit();
            return false;
        }
    }

    /// <summary>
    /// Deletes the stored row first and only then removes the remote subscription. A failed
    /// unsubscribe is logged but still returns true because the row is already gone; false means
    /// the row was not removed.
    /// </summary>
    public async Task<bool> DeleteScenarioAsync(D365AuthResponseModel token, D365IntegrationScenario scenario, CancellationToken cancellationToken)
    {
        try
        {
            _d365IntegrationScenarioRepository.Remove([scenario]);
            int savedCount = await _d365IntegrationScenarioRepository.SaveChangesAsync();
            if (savedCount <= 0)
            {
                return false;
            }

            // The stored ETag is sent as If-Match, so removal depends on the ETag saved when the
            // subscription was created or renewed.
            HttpResponseMessage unsubscribeResult = await RemoveSubscriptionAsync(token.AccessToken, scenario.ODataETag, scenario.SubscriptionId);
            if (unsubscribeResult is null || !unsubscribeResult.IsSuccessStatusCode)
            {
                ExceptionlessClient.Default.CreateLog(nameof(DeleteScenarioAsync), $"Failed to delete after unsubscribe", Exceptionless.Logging.LogLevel.Error)
                    .AddObject(scenario.SubscriptionId, "subscriptionId")
                    .AddTags(LogTagGroup.D365BCScenario)
                    .Submit();
            }

            return true;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags(LogTagGroup.D365BCScenario)
                .AddObject(scenario?.IntegrationScenarioId, "Scenario ID")
                .Submit();
            return false;
        }
    }

    /// <summary>
    /// Lists the Business Central companies visible to the given credentials. Returns null on a
    /// missing token, a non-success status or an exception.
    /// </summary>
    public async Task<List<D365Company>?> GetD365CompanyListAsync(string tenantId, string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        try
        {
            D365AuthResponseModel authResult = await GetAccessTokenAsync(tenantId, clientId, clientSecret, cancellationToken);
            if (authResult is null || string.IsNullOrEmpty(authResult.AccessToken))
            {
                return null;
            }

            // CreateClient yields a new HttpClient per call, so setting its default Authorization
            // header affects only this request. The relative path relies on the named client's
            // base address.
            HttpClient client = _httpClientFactory.CreateClient("D365BusinessCentralClient");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

            var result = await client.GetAsync($"api/v2.0/Companies", cancellationToken);
            if (!result.IsSuccessStatusCode)
            {
                return null;
            }

            string resultString = await result.Content.ReadAsStringAsync(cancellationToken);
            JObject resultJsonObject = JObject.Parse(resultString);
            // The company list is read from the Value property of the parsed response model.
            return resultJsonObject.ToObject<D365CompanyResponseModel>().Value;
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags("D365 Business Central")
                .AddObject(tenantId, "Tenant ID")
                .AddObject(clientId, "Client ID")
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Public overload that takes the credentials from a stored scenario; it has no catch of its
    /// own and relies on the private overload for error handling.
    /// </summary>
    public async Task<D365AuthResponseModel> GetAccessTokenAsync(D365IntegrationScenario scenario, CancellationToken cancellationToken)
    {
        return await GetAccessTokenAsync(scenario.TenantId, scenario.ClientId, scenario.ClientSecret, cancellationToken);
    }

    /// <summary>
    /// Requests a token with the OAuth2 client-credentials grant, scoped to the Business Central
    /// API. Returns null for a blank tenant, client id or secret, or when anything throws.
    /// </summary>
    private async Task<D365AuthResponseModel?> GetAccessTokenAsync(string tenantId, string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(tenantId)
                || string.IsNullOrWhiteSpace(clientId)
                || string.IsNullOrWhiteSpace(clientSecret))
            {
                return null;
            }

            HttpClient client = _httpClientFactory.CreateClient("MicrosoftLoginClient");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

            // The .default scope asks for the permissions already granted to the app for that API
            // rather than naming individual ones.
            var authBody = new FormUrlEncodedContent([
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("client_secret", clientSecret),
                new KeyValuePair<string, string>("scope", "https://api.businesscentral.dynamics.com/.default")
            ]);
            // The tenant id forms the first segment of the relative token path; for example,
            // tenant t1 posts to t1/oauth2/v2.0/token. The status code is not checked: any JSON
            // reply is parsed, and a non-JSON body throws and yields null.
            var response = await client.PostAsync($"{tenantId}/oauth2/v2.0/token", authBody, cancellationToken);
            string content = await response.Content.ReadAsStringAsync(cancellationToken);

            JObject jsonObject = JObject.Parse(content);

            return jsonObject.ToObject<D365AuthResponseModel>();
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddTags("D365 Business Central", "Authentication")
                .AddObject(tenantId, "Tenant ID")
                .AddObject(clientId, "Client ID")
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Posts the subscription request with a bearer token and returns the raw response for callers
    /// to check, or null when sending throws. No cancellation token is passed to the request.
    /// </summary>
    private async Task<HttpResponseMessage> AddSubscriptionAsync(StringContent content, string accessToken)
    {
        try
        {
            HttpClient client = _httpClientFactory.CreateClient("D365BusinessCentralClient");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return await client.PostAsync($"api/v2.0/subscriptions", content);
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(content, "content")
                .AddTags(LogTagGroup.D365BCScenario)
                .Submit();
            return null;
        }
    }

    /// <summary>
    /// Deletes a subscription by id, sending the ETag as If-Match so the server can refuse a stale
    /// version; returns null when sending throws. For example, id s1 gives
    /// api/v2.0/subscriptions('s1').
    /// </summary>
    private async Task<HttpResponseMessage> RemoveSubscriptionAsync(string accessToken, string oDataETag, string subscriptionId)
    {
        try
        {
            HttpClient client = _httpClientFactory.CreateClient("D365BusinessCentralClient");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            client.DefaultRequestHeaders.Add("If-Match", oDataETag);
            return await client.DeleteAsync($"api/v2.0/subscriptions('{subscriptionId}')");
        }
        catch (Exception ex)
        {
            ex.ToExceptionless()
                .AddObject(oDataETag, "oDataETag")
                .AddObject(subscriptionId, "subscriptionId")
                .AddTags(LogTagGroup.D365BCScenario)
                .Submit();
            return null;
        }
    }
}
