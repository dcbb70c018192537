using valdaRia.Core.Domain.Interfaces;

namespace valdaRia.Core.Application.Services;

/// <summary>
/// File access on this machine's file system. A null or empty path does not exist.
/// </summary>
public class FileService : IFileService
{
    public bool Exists(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    public Task<bool> ExistsAsync(string path)
    {
        return Task.FromResult(Exists(path));
    }

    // Throws FileNotFoundException when the file is missing, like File.ReadAllBytesAsync.
    public Task<byte[]> ReadAllBytesAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A file path is required.", nameof(path));
        return File.ReadAllBytesAsync(path);
    }
}
