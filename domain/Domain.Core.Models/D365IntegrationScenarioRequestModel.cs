/*
 * Input for creating or updating a scenario: the settable fields of D365IntegrationScenario,
 * without id, company code, subscription data or dates.
 */
namespace valdaRia.Domain.Core.Models;

public class D365IntegrationScenarioRequestModel
{
    public string CompanyProfileCode { get; set; }
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string D365CompanyId { get; set; }
    public string InvoiceStatus { get; set; }
    public string DocumentType { get; set; }
    public bool IsAdditionalCreate { get; set; }
    public string AdditionalDocumentType { get; set; }
    public bool IsActive { get; set; }
}
