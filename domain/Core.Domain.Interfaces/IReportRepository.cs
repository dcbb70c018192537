/*
 * VAT report data access for a company. It returns summaries and a job order's details as
 * Syncfusion-paged lists, and one job order's summary as a ReportVat entity.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IReportRepository : IRepository<ReportVat>
{
    Task<ListWithIndexOf<ReportVatDetail>> GetReportVatDetail(string companyCode, string jobOrderNo, SyncfusionDataAdapterRequest adapterRequest);
    Task<ListWithIndexOf<ReportVatSummary>> GetReportVatSummaries(string companyCode, SyncfusionDataAdapterRequest adapterRequest);
    Task<ReportVat> GetReportVatSummary(string companyCode, string jobOrderNo);
}
