/*
 * Sends a notification rendered from a named HTML template and a data dictionary, with a subject
 * and optional email attachments.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IMsTeamNotificationService
{
    Task<bool> SendNotificationFromHtmlTemplate(Dictionary<string, string> data, string htmlTemplateName, ConfigType configType, string subject, List<Gofive.RabbitMail.Client.Common.EmailAttachment> attachments = null);
}
