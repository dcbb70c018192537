/*
 * Uploads a list of form files as job files for a company and returns a ResponseMessage.
 */
using Microsoft.AspNetCore.Http;

namespace valdaRia.Core.Domain.Interfaces;

public interface IFileUploadService
{
    Task<ResponseMessage> UploadJobFiles(List<IFormFile> files, string companyCode);
}
