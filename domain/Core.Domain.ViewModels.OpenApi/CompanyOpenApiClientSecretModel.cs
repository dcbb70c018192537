namespace valdaRia.Core.Domain.ViewModels.OpenApi;

// A secret of a company's Open API client. SecretValue is the plain secret when one is added;
// listed secrets carry the other members (mapped from ClientSecretModel).
public class CompanyOpenApiClientSecretModel
{
    public int Id { get; set; }
    public string ClientId { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
    public DateTime Created { get; set; }
    public string SecretValue { get; set; }
}
