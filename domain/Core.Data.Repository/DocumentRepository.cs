/*
 * Returns every Document as an untracked list ordered by DocumentCode; the other operations come
 * from the base Repository.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class DocumentRepository : Repository<Document>, IDocumentRepository
{
    public DocumentRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public List<Document> GetDocuments() => DbSet.AsNoTracking().OrderBy(d => d.DocumentCode).ToList();
}
