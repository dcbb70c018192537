/*
 * Gets the DocOne file of a job task detail and resolves that file's path.
 */
namespace valdaRia.Delivery.Domain.Interfaces;

public interface IDocOneService
{
    Task<DocOneFile> GetDocOneFileAsync(JobTaskDetail detail, string fileNameBuilder, string companyCode);
    string GetPathFile(DocOneFile docOneFile);
}
