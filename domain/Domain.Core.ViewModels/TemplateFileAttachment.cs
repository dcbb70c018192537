namespace valdaRia.Domain.Core.ViewModels;

// A downloadable file: content type, name, extension, size and bytes.
public class TemplateFileAttachment
{
    public string AttachmentType { get; set; }
    public string Filename { get; set; }
    public string Extension { get; set; }
    public long FileSize { get; set; }
    public byte[] BinaryFile { get; set; }
}
