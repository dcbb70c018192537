// Stands in for the DocOne document store client: a job detail's PDF looked up by its DocOne file id in a folder on this machine.
using Microsoft.Extensions.Options;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Stubs.Services.Delivery;

namespace valdaRia.Delivery.Application.Services;

public class DocOneService : IDocOneService
{
    private readonly DocOneSettings settings;

    public DocOneService(IOptions<DocOneSettings> settings)
    {
        this.settings = settings.Value;
    }

    /// <summary>
    /// The PDF stored under the detail's PdfDocOneFileId for the company: the file named by the
    /// name format (fileNameBuilder) when present, else the only PDF in that file id's folder.
    /// Null when the detail has no DocOne id or nothing is stored.
    /// </summary>
    public Task<DocOneFile> GetDocOneFileAsync(JobTaskDetail detail, string fileNameBuilder, string companyCode)
    {
        if (detail?.PdfDocOneFileId == null || string.IsNullOrWhiteSpace(settings.RootPath) || string.IsNullOrWhiteSpace(companyCode))
            return Task.FromResult<DocOneFile>(null);

        var fileId = detail.PdfDocOneFileId.Value;
        var relativeFolder = Path.Combine(SafeSegment(companyCode), fileId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var folder = Path.Combine(settings.RootPath, relativeFolder);
        if (!Directory.Exists(folder))
            return Task.FromResult<DocOneFile>(null);

        var expectedName = StringFormatHelper.FormatFileName(fileNameBuilder, detail) + ".pdf";
        string fileName = null;
        if (File.Exists(Path.Combine(folder, expectedName)))
        {
            fileName = expectedName;
        }
        else
        {
            var pdfs = Directory.GetFiles(folder, "*.pdf");
            if (pdfs.Length == 1)
                fileName = Path.GetFileName(pdfs[0]);
        }

        if (fileName == null)
            return Task.FromResult<DocOneFile>(null);

        return Task.FromResult(new DocOneFile
        {
            FileId = fileId,
            CompanyCode = companyCode,
            FileName = fileName,
            FilePath = relativeFolder
        });
    }

    // The full path of the stored file on this machine.
    public string GetPathFile(DocOneFile docOneFile)
    {
        if (docOneFile == null)
            throw new ArgumentNullException(nameof(docOneFile));
        if (string.IsNullOrWhiteSpace(settings.RootPath))
            throw new InvalidOperationException("DocOneSettings:RootPath is not set.");
        return Path.Combine(settings.RootPath, docOneFile.FilePath ?? string.Empty, SafeSegment(docOneFile.FileName));
    }

    private static string SafeSegment(string value)
    {
        var name = Path.GetFileName((value ?? string.Empty).Replace('\\', '/'));
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." || name != value)
            throw new ArgumentException($"Invalid path segment '{value}'.");
        return name;
    }
}
