/*
 * Pages one company's file import history for MUI grids: either all files of one extension, or
 * only those with a given input file name. Both go through Histories, which filters by company and
 * extension, orders newest first and counts each file's documents. GridQuery then applies the
 * grid's filter, sort and paging, and a sort from the grid replaces the newest-first order.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class FileImportHistoryRepository : IFileImportHistoryRepository
{
    private readonly ValdaRiaDbContext db;

    public FileImportHistoryRepository(ValdaRiaDbContext context)
    {
        db = context;
    }

    // Imported files of the company with this extension (".xlsx" or "xlsx", any case), newest
    // first; DocumentCount counts the documents of the job the file created.
    private IQueryable<FileImportHistoryDto> Histories(string companyCode, string fileExtension)
    {
        // The extension is normalised once, so " .XLSX " becomes "xlsx" and dotted ".xlsx". A
        // stored extension matches either form, ignoring case, and a null or blank extension
        // matches every file.
        var extension = (fileExtension ?? "").Trim().TrimStart('.').ToLowerInvariant();
        var dotted = "." + extension;
        // DocumentCount is a count of job task details with the history's EtaxNo, run for each
        // row. A history without an EtaxNo counts 0.
        return db.FileImportHistories.AsNoTracking()
            .Where(h => h.CompanyCode == companyCode && (extension == "" || h.FileExtension.ToLower() == dotted || h.FileExtension.ToLower() == extension))
            .OrderByDescending(h => h.DateCreated).ThenByDescending(h => h.Id)
            .Select(h => new FileImportHistoryDto
            {
                Id = h.Id,
                CompanyCode = h.CompanyCode,
                EtaxNo = h.EtaxNo,
                InputFileName = h.InputFileName,
                R2FileName = h.R2FileName,
                FileExtension = h.FileExtension,
                DocumentCount = db.JobTaskDetails.Count(d => h.EtaxNo != null && d.EtaxNo == h.EtaxNo),
                StatusId = h.StatusId,
                CreatedBy = h.CreatedBy,
                DateCreated = h.DateCreated
            });
    }

    public Task<MuiDataGridResponse<FileImportHistoryDto>> GetAllAsync(string companyCode, string fileExtension, MuiDataGridQueryOption query) =>
        Histories(companyCode, fileExtension).ToMuiGridAsync(query);

    /// <summary>
    /// The input file name must match exactly, and this filter runs before the grid's own filters
    /// and before the count.
    /// </summary>
    public Task<MuiDataGridResponse<FileImportHistoryDto>> GetListByInputFileNameAsync(string companyCode, string inputFileName, string fileExtension, MuiDataGridQueryOption query) =>
        Histories(companyCode, fileExtension).Where(h => h.InputFileName == inputFileName).ToMuiGridAsync(query);
}
