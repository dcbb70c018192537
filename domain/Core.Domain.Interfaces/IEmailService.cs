/*
 * Contract for sending e-mail with the RabbitMail client types, either plain or from an HTML
 * template, and for registering a sender domain.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IEmailService
{
    Task SendAsync(string to, string message, string subject, List<Gofive.RabbitMail.Client.Common.EmailAttachment> attachments = null);
    /// <summary>
    /// The optional replyTo, sender, callbackUrl and fromName default to null. This method returns
    /// the RabbitMailResponse, which SendAsync does not.
    /// </summary>
    Task<Gofive.RabbitMail.Client.Models.RabbitMailResponse> SendWithGetResponseAsync(string to, string message, string subject, List<Gofive.RabbitMail.Client.Common.EmailAttachment> attachments = null, string replyTo = null, string sender = null, string callbackUrl = null, string fromName = null);
    Task<bool> SendEmail<T>(RabbitMailObject<T> model);
    Task RegisterDomainAsync(RabbitDomainRequest model);
    /// <summary>
    /// Fills the template at templateFilePath from the data dictionary and returns the
    /// RabbitMailResponse.
    /// </summary>
    Task<Gofive.RabbitMail.Client.Models.RabbitMailResponse> SendNotificationFromHtmlTemplate(Dictionary<string, string> data, string templateFilePath, string to, string subject, List<Gofive.RabbitMail.Client.Common.EmailAttachment> attachments = null, string replyTo = null, string sender = null, string callback = null, string fromName = null);
}
