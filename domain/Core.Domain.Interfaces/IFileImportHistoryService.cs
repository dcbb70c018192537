/*
 * Contract for a company's Excel import history: paging all entries or the entries of one file
 * name, and downloading a stored file's bytes by its r2FileName.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFileImportHistoryService
{
    Task<MuiDataGridResponse<FileImportHistoryDto>> GetAllExcelImportHistoriesAsync(string companyCode, MuiDataGridQueryOption query);
    Task<MuiDataGridResponse<FileImportHistoryDto>> GetExcelImportHistoriesAsync(string companyCode, string fileName, MuiDataGridQueryOption query);
    Task<byte[]> DownloadExcelImportHistoryFileAsync(string companyCode, string r2FileName, CancellationToken cancellationToken);
}
