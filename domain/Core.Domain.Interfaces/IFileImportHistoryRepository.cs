/*
 * Repository contract that pages a company's file import history by file extension, either all
 * entries or the entries of one input file name.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IFileImportHistoryRepository
{
    Task<MuiDataGridResponse<FileImportHistoryDto>> GetAllAsync(string companyCode, string fileExtension, MuiDataGridQueryOption query);
    Task<MuiDataGridResponse<FileImportHistoryDto>> GetListByInputFileNameAsync(string companyCode, string inputFileName, string fileExtension, MuiDataGridQueryOption query);
}
