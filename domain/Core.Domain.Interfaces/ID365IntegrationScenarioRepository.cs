/*
 * Repository contract that reads a company's D365IntegrationScenario rows, either all of them or
 * one by scenario id, with cancellation.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ID365IntegrationScenarioRepository : IRepository<D365IntegrationScenario>
{
    Task<List<D365IntegrationScenario>> GetByCompanyCode(string companyCode, CancellationToken cancellationToken);
    Task<D365IntegrationScenario> GetByScenarioId(string companyCode, int scenarioId, CancellationToken cancellationToken);
}
