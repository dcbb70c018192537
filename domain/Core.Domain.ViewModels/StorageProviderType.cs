/*
 * The numbers are stored, so they must not change; a stored value other than 1 or 4 matches no
 * named member.
 */
namespace valdaRia.Core.Domain.ViewModels;

// Values of CompanyStorageProvider.Type.
public enum StorageProviderType
{
    LocalStorage = 1,
    CloudFlareR2Storage = 4
}
