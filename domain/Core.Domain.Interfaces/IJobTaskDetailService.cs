/*
 * Contract for per-document work on job task details. It covers sending a document to its buyer,
 * paged summaries and dropdown items, cancelling, updating status from e-mail callbacks, compiling
 * MJML templates, regeneration bookkeeping and status updates.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IJobTaskDetailService
{
    /// <summary>
    /// This overload takes no buyer address; language defaults to an empty string.
    /// </summary>
    Task<bool> SendDocumentToBuyer(string eTaxNo, string documentNo, string language = "", CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends to the given emailBuyer; isResend defaults to false and language to an empty string.
    /// </summary>
    Task<bool> SendDocumentToBuyer(string eTaxNo, string documentNo, string emailBuyer, bool isResend = false, string language = "", CancellationToken cancellationToken = default);
    Task<MuiDataGridResponse<JobTaskDetailSummaryDto>> GetJobTaskDetailSummaryAsync(string companyCode, MuiDataGridQueryOption query);
    Task<List<TextValue>> GetJobTaskDetailCreatedByDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest);
    Task<List<TextValue>> GetJobTaskDetailSellerNameDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest);
    Task<List<TextValue>> GetJobTaskDetailDocumentTypeDropdownItemsAsync(string companyCode, MuiDataGridQueryOption adapterRequest);
    /// <summary>
    /// Returns a success flag together with a reason string.
    /// </summary>
    Task<(bool success, string reason)> CancelledAsync(string eTaxNo, string documentNo);
    Task UpdateStatusEmailCallbackAsync(string eTaxNo, string documentNo, RabbitMailCallback callback);
    /// <summary>
    /// saveToDatabase defaults to false; templateId and languageId are optional, with defaults of
    /// null and 0.
    /// </summary>
    Task<string> CompileMjmlToHtmlAsync(string mjmlContent, bool saveToDatabase = false, string templateId = null, int languageId = 0);
    Task<List<string>> CompileAllMjmlTemplatesAsync();
    Task<List<JobTaskDetail>> GetJobTaskDetailsByEtaxNoAsync(string etaxNo, bool isGenerated);
    Task<int> UpdateJobTaskDetailsByDocuments(string etaxNo, List<string> documents);
    Task<int> UpdateRDStatusAsync(string etaxNo, string documentNo, TransferRdStatus? status);
    Task<JobTaskDetail> GetJobTaskDetailAsync(string valdariaNo, string documentNo);
    /// <summary>
    /// Applies one status, and an optional error message, to every detail in the list.
    /// </summary>
    Task UpdateStatusTaskDetails(List<JobTaskDetail> details, JobStatus status, string errorMessage = null);
}
