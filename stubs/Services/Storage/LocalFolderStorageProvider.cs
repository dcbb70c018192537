// Stands in for a Cloudflare R2 storage provider: object keys are file paths under a folder on this machine (real reads and writes).
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;

namespace valdaRia.Stubs.Services.Storage;

/// <summary>
/// Keys are relative to <see cref="RootPath"/>, '/'-separated; a key that would leave the folder is
/// refused. WriteAsync stores under "&lt;prefix&gt;/&lt;relativePath&gt;". A missing file reads as empty
/// (Content empty, Length 0).
/// </summary>
public class LocalFolderStorageProvider : IStorageProvider
{
    public LocalFolderStorageProvider(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("A storage root folder is required.", nameof(rootPath));
        RootPath = Path.GetFullPath(rootPath);
    }

    public string RootPath { get; }

    public async Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer = default, CancellationToken cancellationToken = default)
    {
        if (fileInfo == null)
            throw new ArgumentNullException(nameof(fileInfo));

        var fullPath = Resolve(fileInfo.Path);
        if (!File.Exists(fullPath))
        {
            fileInfo.Content = Memory<byte>.Empty;
            fileInfo.Length = 0;
            return;
        }

        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        if (buffer.Length >= bytes.Length && bytes.Length > 0)
        {
            bytes.CopyTo(buffer);
            fileInfo.Content = buffer.Slice(0, bytes.Length);
        }
        else
        {
            fileInfo.Content = bytes;
        }
        fileInfo.Length = bytes.Length;
    }

    public async Task WriteAsync(string companyCode, StorageR2PreFix prefix, string relativePath, byte[] content, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("A relative path is required.", nameof(relativePath));

        var fullPath = Resolve(prefix + "/" + relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        await File.WriteAllBytesAsync(fullPath, content ?? Array.Empty<byte>(), cancellationToken);
    }

    // Every file under the directory (like listing a key prefix), as keys relative to the root.
    public Task<List<StorageFileInfo>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default)
    {
        var fullDirectory = Resolve(directoryPath ?? string.Empty);
        var result = new List<StorageFileInfo>();
        if (!Directory.Exists(fullDirectory))
            return Task.FromResult(result);

        foreach (var file in Directory.EnumerateFiles(fullDirectory, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = Path.GetRelativePath(RootPath, file).Replace(Path.DirectorySeparatorChar, '/');
            result.Add(new StorageFileInfo(key) { Length = new FileInfo(file).Length });
        }
        return Task.FromResult(result);
    }

    private string Resolve(string key)
    {
        var normalized = (key ?? string.Empty).Replace('\\', '/').TrimStart('/');
        var fullPath = Path.GetFullPath(Path.Combine(RootPath, normalized));
        var rootWithSeparator = RootPath.EndsWith(Path.DirectorySeparatorChar) ? RootPath : RootPath + Path.DirectorySeparatorChar;
        if (fullPath != RootPath && !fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            throw new ArgumentException($"Storage key '{key}' leaves the storage folder.", nameof(key));
        return fullPath;
    }
}
