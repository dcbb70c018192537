/*
 * Contract that returns a template file for the given file extension, wrapped in a
 * ResponseMessage.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFileDownloadService
{
    Task<ResponseMessage> GetTemplateFile(string fileExtension);
}
