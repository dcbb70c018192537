/*
 * Contract for managing a company's D365IntegrationScenario entries: listing, adding, updating,
 * bulk activation and deletion. It also gets an access token for a scenario and lists companies
 * from tenant and client credentials.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ID365IntegrationScenarioService
{
    Task<List<D365IntegrationScenario>> GetByCompanyCodeAsync(string companyCode, CancellationToken cancellationToken);
    Task<int> AddScenarioAsync(string companyCode, D365IntegrationScenarioRequestModel request, CancellationToken cancellationToken);
    Task<bool> UpdateScenarioAsync(string companyCode, int scenarioId, D365IntegrationScenarioRequestModel request, CancellationToken cancellationToken);
    /// <summary>
    /// Sets one isActive value on every scenario of the company.
    /// </summary>
    Task<bool> UpdateAllScenarioActivationAsync(string companyCode, bool isActive, CancellationToken cancellationToken);
    Task<bool> DeleteScenarioAsync(string companyCode, int scenarioId, CancellationToken cancellationToken);
    /// <summary>
    /// This overload takes a D365AuthResponseModel, the type GetAccessTokenAsync returns, together
    /// with the scenario entity, instead of a company code and scenario id.
    /// </summary>
    Task<bool> DeleteScenarioAsync(D365AuthResponseModel token, D365IntegrationScenario scenario, CancellationToken cancellationToken);
    Task<List<D365Company>> GetD365CompanyListAsync(string tenantId, string clientId, string clientSecret, CancellationToken cancellationToken);
    Task<D365AuthResponseModel> GetAccessTokenAsync(D365IntegrationScenario scenario, CancellationToken cancellationToken);
}
