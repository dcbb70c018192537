/*
 * Contract that checks whether a path exists, synchronously or asynchronously, and reads its
 * bytes.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFileService
{
    bool Exists(string path);
    Task<bool> ExistsAsync(string path);
    Task<byte[]> ReadAllBytesAsync(string path);
}
