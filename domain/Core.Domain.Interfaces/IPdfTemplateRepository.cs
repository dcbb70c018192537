/*
 * Declares PDF template data access, adding a per-company lookup to the generic repository.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IPdfTemplateRepository : IRepository<PdfTemplate>
{
    // Templates with their contents.
    Task<List<PdfTemplate>> GetByCompanyCodeAsync(string companyCode);
}
