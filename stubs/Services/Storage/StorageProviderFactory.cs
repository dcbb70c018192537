// Stands in for the storage provider factory that opens a company's Cloudflare R2 storage; the bucket is the folder StorageSettings.RootPath.
using Microsoft.Extensions.Options;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Domain.Core.Models;

namespace valdaRia.Stubs.Services.Storage;

/// <summary>
/// CreateCloudFlareStorageProviderAsync opens the bucket root (callers give full keys such as
/// "ConsumerLogo/&lt;taxId&gt;/logo/x.png"; the folder argument only names the caller's area).
/// CreateStorageProviderAsync opens a company's generated files under
/// "&lt;prefix&gt;/&lt;companyCode&gt;", where keys such as "OutBox/Daily/&lt;yyyyMMdd&gt;/PDF/x.pdf" live.
/// </summary>
public class StorageProviderFactory : IStorageProviderFactory
{
    private readonly StorageSettings settings;

    public StorageProviderFactory(IOptions<StorageSettings> settings)
    {
        this.settings = settings.Value;
    }

    public Task<IStorageProvider> CreateStorageProviderAsync(Company company, string prefix)
    {
        if (company == null)
            throw new ArgumentNullException(nameof(company));
        if (string.IsNullOrWhiteSpace(prefix))
            throw new ArgumentException("A storage prefix is required.", nameof(prefix));

        var root = Path.Combine(Root(), Segment(prefix), Segment(company.CompanyCode));
        return Task.FromResult<IStorageProvider>(new LocalFolderStorageProvider(root));
    }

    public Task<IStorageProvider> CreateCloudFlareStorageProviderAsync(Company company, string folder)
    {
        return Task.FromResult<IStorageProvider>(new LocalFolderStorageProvider(Root()));
    }

    private string Root()
    {
        if (string.IsNullOrWhiteSpace(settings.RootPath))
            throw new InvalidOperationException("StorageSettings:RootPath is not set.");
        return settings.RootPath;
    }

    private static string Segment(string value)
    {
        var name = Path.GetFileName((value ?? string.Empty).Replace('\\', '/'));
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name != value)
            throw new ArgumentException($"Invalid storage folder name '{value}'.");
        return name;
    }
}
