/*
 * A stored file known by its path; Name, FileNameWithoutExtension and FileExtension are recomputed
 * from Path on each read, so "a/b.pdf" gives "b.pdf", "b" and ".pdf".
 */
namespace valdaRia.Core.Domain.Models;

public class StorageFileInfo
{
    public StorageFileInfo(string path)
    {
        Path = path;
    }

    public string Path { get; set; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string FileNameWithoutExtension => System.IO.Path.GetFileNameWithoutExtension(Path);
    public string FileExtension => System.IO.Path.GetExtension(Path);
    public Memory<byte> Content { get; set; }
    public long Length { get; set; }
}
