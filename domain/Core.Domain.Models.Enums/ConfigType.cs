/*
 * The values are stored row ids, so renumbering a member would point it at a different
 * configuration row.
 */
namespace valdaRia.Core.Domain.Models.Enums;

// Configuration row ids (Configuration.ConfigurationId).
public enum ConfigType
{
    WebApiUrl = 1001,
    WebUrl = 1002,
    WebhookNotificationURL = 1003,
    MsTeam_CompanyCert = 1004,
    EmailCustomerUploadPP20ValdaRiaTestLab = 1005,
    BackgroundServiceApiEndPoint = 1012
}
