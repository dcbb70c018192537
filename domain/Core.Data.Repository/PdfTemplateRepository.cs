/*
 * Loads PDF templates together with their PdfTemplateContents, either one by key or all of a
 * company's templates ordered by id.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class PdfTemplateRepository : Repository<PdfTemplate>, IPdfTemplateRepository
{
    public PdfTemplateRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public override async Task<PdfTemplate> GetByIdAsync(params object[] keyValues)
    {
        var template = await base.GetByIdAsync(keyValues);
        // Contents are loaded only when Find returned a template, so a missing key yields null
        // without a second query.
        if (template != null)
        {
            await Db.Entry(template).Collection(t => t.PdfTemplateContents).LoadAsync();
        }
        return template;
    }

    public async Task<List<PdfTemplate>> GetByCompanyCodeAsync(string companyCode)
        => await DbSet.Include(t => t.PdfTemplateContents).Where(t => t.CompanyCode == companyCode)
            .OrderBy(t => t.PdfTemplateId).ToListAsync();
}
