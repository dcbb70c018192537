/*
 * Calls two HTTP services through named clients from the factory. The core client fetches the
 * FlowAccount integration settings scheduled for a given hour. The FlowAccount client's token
 * endpoint returns an access token for a client-credentials grant. Both methods catch every
 * exception, report it to Exceptionless and return an empty list or null, so callers get no
 * exceptions from here.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Models;
using Exceptionless;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
     public class FlowAccountIntegrationService : IFlowAccountIntegrationService
     {
          private readonly IHttpClientFactory _httpClientFactory;
          private readonly AppSettings _appSettings;

          public FlowAccountIntegrationService(IHttpClientFactory httpClientFactory, IOptions<AppSettings> options)
          {
               _httpClientFactory = httpClientFactory;
               _appSettings = options.Value;
          }


          public async Task<List<FlowAccountIntegrationSetting>> GetCronSettingFromCore(int hour)
          {
               try
               {
                    var coreClient = _httpClientFactory.CreateClient("GofiveCoreClient");
                    // Each CreateClient call returns a new HttpClient, so adding the API key to
                    // its default headers does not accumulate across calls. The relative path is
                    // resolved against the named client's base address.
                    coreClient.DefaultRequestHeaders.Add("X-API-KEY-INTEGRATION-CONTROLLER", _appSettings.GofiveCoreIntegrationApiKey);

                    var coreResponse = await coreClient.GetAsync($"v1/Integration/flow-account/cron-setting/{hour}");
                    // 204 No Content means no settings for this hour and returns an empty list
                    // without reading the body.
                    if (coreResponse.StatusCode == HttpStatusCode.NoContent)
                    {
                         return [];
                    }
                    else
                    {
                         var result = await coreResponse.Content.ReadAsStringAsync();
                         // Any status other than 200, such as 401 or 500, is logged with its body
                         // and also treated as no settings.
                         if (coreResponse.StatusCode != HttpStatusCode.OK)
                         {
                              ExceptionlessClient.Default.CreateLog(nameof(FlowAccountIntegrationService), "Unexpected response from core", Exceptionless.Logging.LogLevel.Error)
                              .AddObject(coreResponse.StatusCode, "statusCode")
                              .AddObject(result, "response")
                              .AddTags("FlowAccount", "GofiveCore")
                              .Submit();

                              return [];
                         }

                         // The body is read as a service-response envelope, and its Data is
                         // returned as-is, so it can be null if the envelope carries none.
                         var response = JObject.Parse(result).ToObject<valdaRia.Core.Domain.ViewModels.ServiceResponseViewModel<List<FlowAccountIntegrationSetting>>>();
                         return response.Data;
                    }
               }
               catch (Exception ex)
               {
                    ex.ToExceptionless().AddTags("FlowAccount", "GofiveCore").Submit();
                    return [];
               }
          }

          public async Task<FlowAccountAuthResponseModel> GetAccessToken(string clientId, string clientSecret)
          {
               try
               {

                    HttpClient httpClient = _httpClientFactory.CreateClient("FlowAccountClient");
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                    var keyValuePairs = new[] { new KeyValuePair<string, string>("grant_type", "client_credentials"),
                        new KeyValuePair<string, string>("scope", "flowaccount-api"),
                        new KeyValuePair<string, string>("client_id", clientId),
                        new KeyValuePair<string, string>("client_secret", clientSecret) };

                    // The body is parsed whatever the status code. An error payload that is a JSON
                    // object is mapped onto the auth model; one that is not throws, and the method
                    // returns null.
                    var response = await httpClient.PostAsync("token", new FormUrlEncodedContent(keyValuePairs));
                    var result = await response.Content.ReadAsStringAsync();
                    return JObject.Parse(result).ToObject<FlowAccountAuthResponseModel>();
               }
               catch (Exception ex)
               {

                    // Only the client id is attached to the report.
                    ex.ToExceptionless().AddTags("FlowAccount", "Authentication").AddObject(clientId, "clientId").Submit();
                    return null;
               }
          }

     }
}
