/*
 * Reads a company's integration scenarios without tracking, ordered by scenario id; a single
 * scenario is identified by company code and scenario id together.
 */
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Data.Repository;

public class D365IntegrationScenarioRepository : Repository<D365IntegrationScenario>, ID365IntegrationScenarioRepository
{
    public D365IntegrationScenarioRepository(ValdaRiaDbContext context) : base(context)
    {
    }

    public async Task<List<D365IntegrationScenario>> GetByCompanyCode(string companyCode, CancellationToken cancellationToken)
        => await DbSet.AsNoTracking().Where(s => s.CompanyCode == companyCode).OrderBy(s => s.IntegrationScenarioId).ToListAsync(cancellationToken);

    // Untracked: the service saves a new instance with the same key through Update.
    public async Task<D365IntegrationScenario> GetByScenarioId(string companyCode, int scenarioId, CancellationToken cancellationToken)
        => await DbSet.AsNoTracking().FirstOrDefaultAsync(s => s.CompanyCode == companyCode && s.IntegrationScenarioId == scenarioId, cancellationToken);
}
