/*
 * Exposes a company's Excel import history. The two list methods forward to the history repository
 * with the ".xlsx" filter and the grid query options. The download method fetches one archived
 * workbook from Cloudflare R2 storage by its GUID name. Any download failure comes back as null
 * instead of an exception.
 */
using Dapper;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using Exceptionless;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace valdaRia.Core.Application.Services
{
     public class FileImportHistoryService : IFileImportHistoryService
     {
          private readonly IStorageProviderFactory storageProviderFactory;
          private readonly ICompanyRepository companyRepository;
          private readonly IFileImportHistoryRepository fileImportHistoryRepository;

          public FileImportHistoryService(
               IStorageProviderFactory storageProviderFactory,
               ICompanyRepository companyRepository,
               IFileImportHistoryRepository fileImportHistoryRepository)
          {
               this.storageProviderFactory = storageProviderFactory;
               this.companyRepository = companyRepository;
               this.fileImportHistoryRepository = fileImportHistoryRepository;
          }

          public async Task<MuiDataGridResponse<FileImportHistoryDto>> GetAllExcelImportHistoriesAsync(string companyCode, MuiDataGridQueryOption query)
          {
               return await fileImportHistoryRepository.GetAllAsync(companyCode, ".xlsx", query);
          }

          public async Task<MuiDataGridResponse<FileImportHistoryDto>> GetExcelImportHistoriesAsync(string companyCode, string fileName, MuiDataGridQueryOption query)
          {
               return await fileImportHistoryRepository.GetListByInputFileNameAsync(companyCode, fileName, ".xlsx", query);
          }

          public async Task<byte[]> DownloadExcelImportHistoryFileAsync(string companyCode, string r2FileName, CancellationToken cancellationToken)
          {
               try
               {
                    // Only a non-empty GUID is accepted; any other name returns null before the
                    // company lookup or storage is touched.
                    var isGuid = Guid.TryParse(r2FileName, out var fileId);
                    if (!isGuid || fileId == Guid.Empty)
                         return null;


                    var company = await companyRepository.GetByCompanyCode(companyCode);
                    // The storage provider is built on each call from the company record and its
                    // tax id. If the lookup yields no company, the dereference throws and the
                    // catch returns null.
                    var storageService = await storageProviderFactory.CreateCloudFlareStorageProviderAsync(company, company.TaxId);
                    // The key has the form {prefix}/{taxId}/excelHistory/{guid}.xlsx, so tax id
                    // 123 and file 3f2a… give {prefix}/123/excelHistory/3f2a….xlsx.
                    var storageLocation = $"{StorageR2PreFix.EXCELIMPORTHISTORY}/{company.TaxId}/excelHistory/{fileId}.xlsx";
                    var fileInfo = new StorageFileInfo(storageLocation);
                    // An empty buffer is passed. The code then reads Length and Content from
                    // fileInfo, so the provider is expected to fill that object with the file.
                    await storageService.ReadFileAsync(fileInfo, new Memory<byte>(), cancellationToken);
                    // A zero length is treated as not found and returns null.
                    if (fileInfo.Length == 0)
                         return null;

                    return fileInfo.Content.ToArray();
               }
               catch (Exception ex)
               {

                    ex.ToExceptionless().AddTags("FileImportHistoryService", "Excel", "Download").Submit();
                    return null;
               }

          }

     }
}
