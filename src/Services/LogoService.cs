/*
 * Searches for the logo on local disk first and only then in cloud storage, so a disk copy wins
 * over the stored upload. Both readers return null, rather than failing, when a setting, folder,
 * file or company is missing. Both also treat an empty file as absent, which moves the search on
 * to the next source. The bytes found become a data URI whose MIME type follows the file
 * extension.
 */
using Microsoft.Extensions.Options;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// A company profile's logo as a "data:&lt;mime&gt;;base64,..." URI, read from where
/// CompanyProfileService keeps it: the copy on disk ("&lt;CompanyProfileId&gt;-&lt;CompanyCode&gt;.*" in
/// AppSettings.CompanyProfileImagePath), else the uploaded file in R2 storage
/// ("ConsumerLogo/&lt;TaxId&gt;/logo/&lt;LogoFileName&gt;"). Empty when the profile has no logo.
/// </summary>
public class LogoService : ILogoService
{
    private readonly AppSettings appSettings;
    private readonly IStorageProviderFactory storageProviderFactory;
    private readonly ICompanyRepository companyRepository;

    public LogoService(IOptions<AppSettings> appSettings, IStorageProviderFactory storageProviderFactory, ICompanyRepository companyRepository)
    {
        this.appSettings = appSettings.Value;
        this.storageProviderFactory = storageProviderFactory;
        this.companyRepository = companyRepository;
    }

    public async Task<string> GetLogoBase64ByCompanyProfile(CompanyProfileViewModel companyProfile)
    {
        if (companyProfile == null)
            return string.Empty;

        var fromDisk = await ReadFromDiskAsync(companyProfile);
        if (fromDisk != null)
            return ToDataUri(fromDisk.Value.Content, fromDisk.Value.Extension);

        var fromStorage = await ReadFromStorageAsync(companyProfile);
        if (fromStorage != null)
            return ToDataUri(fromStorage.Value.Content, fromStorage.Value.Extension);

        return string.Empty;
    }

    private async Task<(byte[] Content, string Extension)?> ReadFromDiskAsync(CompanyProfileViewModel profile)
    {
        // Without the path setting, profile id or company code no file name can be built, so the
        // disk is skipped.
        if (string.IsNullOrWhiteSpace(appSettings.CompanyProfileImagePath) || profile.CompanyProfileId == null || string.IsNullOrEmpty(profile.CompanyCode))
            return null;

        // Same naming and folder as CompanyProfileService (application folder = current directory).
        var fileNameWithoutExtension = $"{profile.CompanyProfileId}-{profile.CompanyCode}";
        // The setting is a format string: {0} gets the current directory and {1} the file pattern.
        // For example, "{0}\Images\{1}" with id 7 and code C1 gives "<cwd>/Images/7-C1.*" once
        // backslashes become the platform separator.
        var pattern = string.Format(appSettings.CompanyProfileImagePath, Directory.GetCurrentDirectory(), $"{fileNameWithoutExtension}.*")
            .Replace('\\', Path.DirectorySeparatorChar);
        var folder = Path.GetDirectoryName(pattern);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;

        // Several files may match, for example 7-C1.jpg and 7-C1.png; ordinal sorting makes the
        // pick stable and chooses the .jpg here.
        var file = Directory.GetFiles(folder, $"{fileNameWithoutExtension}.*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        if (file == null)
            return null;

        var content = await File.ReadAllBytesAsync(file);
        // An empty file counts as no logo, so storage is tried next.
        return content.Length == 0 ? null : (content, Path.GetExtension(file));
    }

    private async Task<(byte[] Content, string Extension)?> ReadFromStorageAsync(CompanyProfileViewModel profile)
    {
        // The tenant id is needed to find the company whose storage holds the upload.
        if (string.IsNullOrWhiteSpace(profile.LogoFileName) || string.IsNullOrWhiteSpace(profile.TaxId) || profile.TenantId == null)
            return null;

        var company = await companyRepository.GetByGuid(profile.TenantId.Value);
        if (company == null)
            return null;

        var storage = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, profile.TaxId);
        var fileInfo = new StorageFileInfo($"{StorageR2PreFix.ConsumerLogo}/{profile.TaxId}/logo/{profile.LogoFileName}");
        // ReadFileAsync fills fileInfo in place; the checks below read its Length and Content
        // afterwards.
        await storage.ReadFileAsync(fileInfo, default);
        if (fileInfo.Length <= 0 || fileInfo.Content.Length == 0)
            return null;

        return (fileInfo.Content.ToArray(), Path.GetExtension(profile.LogoFileName));
    }

    private static string ToDataUri(byte[] content, string extension)
    {
        return $"data:{MimeType(extension)};base64,{Convert.ToBase64String(content)}";
    }

    private static string MimeType(string extension)
    {
        // Matching ignores case, so ".PNG" gives image/png; a null or unknown extension gives
        // application/octet-stream.
        switch ((extension ?? string.Empty).ToLowerInvariant())
        {
            case ".png": return "image/png";
            case ".jpg":
            case ".jpeg": return "image/jpeg";
            case ".gif": return "image/gif";
            case ".svg": return "image/svg+xml";
            case ".webp": return "image/webp";
            case ".bmp": return "image/bmp";
            case ".ico": return "image/x-icon";
            default: return "application/octet-stream";
        }
    }
}
