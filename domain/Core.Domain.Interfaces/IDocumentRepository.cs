/*
 * Repository contract for document types, with a synchronous list of all of them.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IDocumentRepository : IRepository<valdaRia.Domain.Core.Models.Document>
{
    // Every document type.
    List<valdaRia.Domain.Core.Models.Document> GetDocuments();
}
