/*
 * Settings for the management API: base address, signing key and version query.
 */
namespace valdaRia.Core.Application.Settings;

public class ApiManagementSettings
{
    public string Address { get; set; }
    public string EncryptionKey { get; set; }
    public string ApiVersion { get; set; }
}
