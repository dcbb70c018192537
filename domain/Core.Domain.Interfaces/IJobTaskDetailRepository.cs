/*
 * Repository contract for job task details, the per-document rows keyed by e-tax number and
 * document number. It looks them up by key, by document number or by job, and pages summaries for
 * grids. It also supplies dropdown items for created-by, seller name and document type, and
 * updates job, revise and RD transfer status.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailRepository : IRepository<JobTaskDetail>
{
    /// <summary>
    /// companyCode is optional and defaults to null.
    /// </summary>
    Task<JobTaskDetail> GetByKey(string eTaxNo, string documentNo, string companyCode = null);
    Task<JobTaskDetail> GetByTaskEtaxNoAndDocumentNo(string eTaxNo, string documentNo);
    Task<VwJobTaskDetailHistory> GetTaskDetail(string eTaxNo, string documentNo, string companyCode);
    /// <summary>
    /// Takes a display-limit date, the kind that ICompanyRepository.GetDayRecordDisplayLimitAsync
    /// returns.
    /// </summary>
    Task<ListWithIndexOf<JobTaskDetailSummary>> GetByTaskNo(string eTaxNo, SyncfusionDataAdapterRequest adapterRequest, string companyCode, DateTime dayRecordDisplayLimit);
    // The latest detail with this document number in the company.
    Task<JobTaskDetail> GetByDocumentNoAsync(string documentNo, string companyCode);
    Task<List<JobTaskDetail>> GetByDocumentNoListAsync(List<string> documentNos, string companyCode);
    Task<List<JobTaskDetail>> GetJobTaskDetailsByEtaxNoAsync(string eTaxNo, bool isGenerated);
    Task UpdateStatusToReviseByDocumentNo(string documentNo, string companyCode, string productCode, string templateNo);
    /// <summary>
    /// Reports success as a bool, while IJobTaskRepository.UpdateJobStatusByJobNo returns the
    /// updated job.
    /// </summary>
    Task<bool> UpdateJobStatusByJobNo(string eTaxNo, JobStatus status);
    // Returns the number of rows written.
    Task<int> UpdateJobTaskDetailsByDocuments(string eTaxNo, List<string> documentNos);
    /// <summary>
    /// status is nullable, so a caller may pass null for the RD transfer status.
    /// </summary>
    Task<int> UpdateRDStatusAsync(string eTaxNo, string documentNo, TransferRdStatus? status);
    Task<bool> IsHaveDocumentByCompanyCode(string companyCode);
    Task<bool> IsHaveDocumentToRdByCompanyCode(string companyCode);
    Task<MuiDataGridResponse<JobTaskDetailSummaryDto>> GetJobTaskDetailSummaryAsync(string companyCode, MuiDataGridQueryOption query);
    Task<List<TextValue>> GetJobTaskDetailCreatedByDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query);
    Task<List<TextValue>> GetJobTaskDetailSellerNameDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query);
    Task<List<TextValue>> GetJobTaskDetailDocumentTypeDropdownItemsAsync(string companyCode, MuiDataGridQueryOption query);
}
