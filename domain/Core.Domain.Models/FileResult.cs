namespace valdaRia.Core.Domain.Models;

// A generated file: its name and content.
public class FileResult
{
    public string FileName { get; set; }
    public Stream File { get; set; }
}
