// Stand-in for the Gofive RabbitMail client library: sends mail through the RabbitMail HTTP API (messages/send).
using System.Text;
using Gofive.RabbitMail.Client.Models;
using Newtonsoft.Json;

namespace Gofive.RabbitMail.Client.Services;

/// <summary>
/// Posts the mail as JSON to "messages/send" relative to the HttpClient's BaseAddress, with the api key
/// (if given) in the "ApiKey" header, and reads the answer {"isSuccess", "message"}.
/// </summary>
public class RabbitMailClient : IRabbitMailClient
{
    public const string HttpClientName = "RabbitMailClient";
    public const string SendPath = "messages/send";
    public const string ApiKeyHeader = "ApiKey";

    private readonly HttpClient httpClient;
    private readonly string apiKey;

    public RabbitMailClient(HttpClient httpClient, string apiKey = null)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.apiKey = apiKey;
    }

    public async Task<RabbitMailResponse> SendHtml(RabbitMailCustomBody body)
    {
        ArgumentNullException.ThrowIfNull(body);

        using var request = new HttpRequestMessage(HttpMethod.Post, SendPath)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(apiKey))
        {
            request.Headers.Add(ApiKeyHeader, apiKey);
        }

        using var response = await httpClient.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            return new RabbitMailResponse
            {
                IsSuccess = false,
                Message = $"RabbitMail answered {(int)response.StatusCode} {response.ReasonPhrase}: {content}",
            };
        }

        RabbitMailResponse result = null;
        try
        {
            result = JsonConvert.DeserializeObject<RabbitMailResponse>(content);
        }
        catch (JsonException ex)
        {
            return new RabbitMailResponse { IsSuccess = false, Message = $"Unreadable RabbitMail answer: {ex.Message}" };
        }

        return result ?? new RabbitMailResponse { IsSuccess = false, Message = "Empty RabbitMail answer" };
    }
}
