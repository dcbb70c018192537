/*
 * Sends email and registers domains with a mail service in two ways. Plain sends go through the
 * typed IRabbitMailClient. SendEmail and RegisterDomainAsync post JSON with an ApiKey header to
 * the configured endpoint through a named HttpClient. SendNotificationFromHtmlTemplate reads a
 * template file, fills its {{key}} placeholders and hands the result to SendWithGetResponseAsync.
 * SendEmail turns every failure into false and logs it to Exceptionless, while RegisterDomainAsync
 * logs a non-success status but lets transport errors propagate.
 */
using Exceptionless;
using Gofive.RabbitMail.Client.Common;
using Gofive.RabbitMail.Client.Models;
using Gofive.RabbitMail.Client.Services;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Text;

namespace valdaRia.Core.Application.Services
{
    public class EmailService : IEmailService
    {
        /// <summary>
        /// The HttpClient must be registered with the factory under this name, because the
        /// constructor asks for exactly this name.
        /// </summary>
        public const string HttpClientName = "RabbitMailHttpClient";

        private readonly IRabbitMailClient rabbitMailClient;
        private readonly HttpClient httpClient;
        private readonly MailNotificationConfiguration rabbitMailConfiguration;

        public EmailService(
            IRabbitMailClient rabbitMailClient,
            IHttpClientFactory httpClientFactory,
            IOptions<MailNotificationConfiguration> rabbitMailConfig)
        {
            this.rabbitMailClient = rabbitMailClient;
            // One client is created per service instance and reused for every direct API call.
            httpClient = httpClientFactory.CreateClient(HttpClientName);
            rabbitMailConfiguration = rabbitMailConfig.Value;
        }

        public async Task SendAsync(
            string to,
            string message,
            string subject,
            List<EmailAttachment>? attachments = null)
        {
            // The sender is fixed to the default address and there is a single recipient.
            // SendWithGetResponseAsync is the path that allows a custom sender, reply-to or
            // callback.
            var emailDescriptor = new RabbitMailCustomBody
            {
                SenderId = SenderId.Shared,
                Subject = subject,
                FromEmail = "Notification@mailer.example",
                ToEmails = new List<string>
                {
                    to
                },
                TemplateContent = message,
                Attachments = attachments,
            };

            // The client's response is discarded, so callers learn nothing about the outcome
            // unless the call throws.
            await rabbitMailClient.SendHtml(emailDescriptor);
        }

        public async Task<RabbitMailResponse> SendWithGetResponseAsync(
            string to,
            string message,
            string subject,
            List<EmailAttachment>? attachments = null,
            string? replyTo = null,
            string? sender = null,
            string? callbackUrl = null,
            string? fromName = null)
        {
            // A blank or whitespace sender falls back to the default address, and a blank replyTo
            // becomes null. callbackUrl is passed as given.
            var emailDescriptor = new RabbitMailCustomBody
            {
                SenderId = SenderId.Shared,
                Subject = subject,
                FromEmail = string.IsNullOrWhiteSpace(sender) ? "Notification@mailer.example" : sender,
                ToEmails = new List<string>
                {
                    to
                },
                TemplateContent = message,
                Attachments = attachments,
                ReplyToEmail = string.IsNullOrWhiteSpace(replyTo) ? null : replyTo,
                CallbackUrl = callbackUrl
            };

            // FromName is set only when it is non-blank, which leaves the descriptor's own value
            // otherwise.
            if (!string.IsNullOrWhiteSpace(fromName))
            {
                emailDescriptor.FromName = fromName;
            }

            return await rabbitMailClient.SendHtml(emailDescriptor);
        }

        public async Task<bool> SendEmail<T>(RabbitMailObject<T> model)
        {
            try
            {
                var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post,
                    $"{rabbitMailConfiguration.Endpoint}/messages/send");
                // The key goes out as an ApiKey header on this request only.
                httpRequestMessage.Headers.Add("ApiKey", rabbitMailConfiguration.ApiKey);

                var serializeObject = JsonConvert.SerializeObject(model);
                httpRequestMessage.Content = new StringContent(serializeObject, Encoding.UTF8, "application/json");


                // ResponseHeadersRead makes the call return once the headers arrive, and the body
                // is read afterwards.
                var httpResponseMessage =
                    await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);

                // A non-2xx status throws here. The catch below turns it into false, along with
                // serialization and network errors.
                httpResponseMessage.EnsureSuccessStatusCode();

                var responseContent = await httpResponseMessage.Content.ReadAsStringAsync();
                var response = JsonConvert.DeserializeObject<RabbitMailResult<JToken>>(responseContent);

                // A 2xx reply can still carry IsSuccess false. That case is logged as a warning
                // with both the request model and the response, and returns false.
                if (!response.IsSuccess)
                {
                    ExceptionlessClient.Default.CreateLog("Send Email Result", Exceptionless.Logging.LogLevel.Warn)
                                       .AddTags("SendEmail", "Failed")
                                       .AddObject(model)
                                       .AddObject(response)
                                       .Submit();

                    return false;
                }
            }
            catch (Exception ex)
            {
                // The whole model is attached to the Exceptionless event under the name Email
                // data.
                ex.ToExceptionless()
                  .AddObject(model, "Email data")
                  .Submit();

                return false;
            }

            return true;
        }

        public async Task RegisterDomainAsync(RabbitDomainRequest model)
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post,
                $"{rabbitMailConfiguration.Endpoint}/domains");
            httpRequestMessage.Headers.Add("ApiKey", rabbitMailConfiguration.ApiKey);

            var serializeObject = JsonConvert.SerializeObject(model);
            httpRequestMessage.Content = new StringContent(serializeObject, Encoding.UTF8, "application/json");


            // This call sits outside the try, so network failures reach the caller; only a
            // non-success status is caught below.
            var httpResponseMessage =
                await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead);

            try
            {
                httpResponseMessage.EnsureSuccessStatusCode();
            }
            catch (Exception exception)
            {
                // A failed status is logged as a warning with the model and the exception message,
                // and the method then completes normally.
                ExceptionlessClient.Default.CreateLog("Register Domain Result", Exceptionless.Logging.LogLevel.Warn)
                                   .AddTags("RegisterDomain", "Failed")
                                   .AddObject(model)
                                   .AddObject(exception.Message)
                                   .Submit();
            }
        }

        public async Task<RabbitMailResponse> SendNotificationFromHtmlTemplate(Dictionary<string, string> data,
            string templateFilePath,
            string to,
            string subject,
            List<EmailAttachment>? attachments = null, string? replyTo = null, string? sender = null,
            string? callback = null, string? fromName = null)
        {
            // A missing template file produces an unsuccessful response instead of an exception.
            if (!File.Exists(templateFilePath))
            {
                return new RabbitMailResponse()
                {
                    IsSuccess = false,
                    Message = "Template file not found"
                };
            }

            var emailTemplateContent = await File.ReadAllTextAsync(templateFilePath);

            // Thay thế các giá trị trong HTML
            foreach (var item in data)
            {
                // Placeholders are literal {{Key}} tokens, replaced case-sensitively in dictionary
                // order. For example, key Count with value 42 turns {{Count}} into 42. Tokens with
                // no matching key stay in the HTML as they are.
                emailTemplateContent = emailTemplateContent.Replace("{{" + item.Key + "}}", item.Value);
            }

            // Gửi email
            return await SendWithGetResponseAsync(to, emailTemplateContent, subject, attachments, replyTo, sender, callback, fromName);
        }
    }
}
