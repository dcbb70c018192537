/*
 * File storage contract. It reads a file into its StorageFileInfo, writes bytes under a company,
 * prefix and relative path, and lists the files of a directory.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IStorageProvider
{
    // Fills fileInfo.Content and fileInfo.Length with the stored file.
    Task ReadFileAsync(StorageFileInfo fileInfo, Memory<byte> buffer = default, CancellationToken cancellationToken = default);
    Task WriteAsync(string companyCode, StorageR2PreFix prefix, string relativePath, byte[] content, CancellationToken cancellationToken = default);
    Task<List<StorageFileInfo>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default);
}
