/*
 * Looks up a per-type recipient setting and, when it holds an address, sends an email rendered
 * from an HTML template through the email service. The template file name is resolved against the
 * configured template directory. The method returns the send's success flag, or false when nothing
 * is sent.
 */
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using Microsoft.Extensions.Options;

namespace valdaRia.Core.Application.Services
{
    public class MsTeamNotificationService : IMsTeamNotificationService
    {
        private readonly IConfigurationRepository configurationRepository;
        private readonly AppSettings appSettings;
        private readonly IEmailService emailService;
        public MsTeamNotificationService(
            IConfigurationRepository configurationRepository,
            IOptionsSnapshot<AppSettings> appSettingsOptions,
            IEmailService emailService)
        {
            this.configurationRepository = configurationRepository;
            // The options value is read once here, so this instance uses the settings as they were
            // when it was built.
            this.appSettings = appSettingsOptions.Value;
            this.emailService = emailService;
        }

        public async Task<bool> SendNotificationFromHtmlTemplate(Dictionary<string, string> data,
            string htmlTemplateName,
            ConfigType configType,
            string subject,
            List<Gofive.RabbitMail.Client.Common.EmailAttachment> attachments = null)
        {
            var teamsSetting = await this.configurationRepository.GetValueByIdAsync(configType);

            // A missing or empty setting means no recipient is configured, so nothing is sent.
            if (string.IsNullOrEmpty(teamsSetting))
            {
                return false;
            }

            // Only a setting containing "@" is treated as an address; any other non-empty value
            // also returns false without sending.
            if (teamsSetting.Contains("@"))
            {
                // For example, a TemplatePath of "templates" and the name "alert.html" give
                // "templates/alert.html", with the separator depending on the platform.
                string path = Path.Combine(appSettings.TemplatePath, htmlTemplateName);
                var sendEmailResult = await this.emailService
                    .SendNotificationFromHtmlTemplate(data, path, teamsSetting, subject, attachments);

                return sendEmailResult.IsSuccess;
            }
            return false;
        }
    }
}
