namespace valdaRia.Domain.Core.Models;

// A document's XML and PDF found in R2 storage: folder paths, file names and contents.
public class CloudFlareFileInfo
{
    public string XmlPath { get; set; }
    public string XmlFilename { get; set; }
    public byte[] XmlContent { get; set; }
    public string PdfPath { get; set; }
    public string PdfFileName { get; set; }
    public byte[] PdfContent { get; set; }
}
