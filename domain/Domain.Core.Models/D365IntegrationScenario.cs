/*
 * Stores the sign-in data for a tenant (TenantId, ClientId, ClientSecret) and the chosen
 * D365CompanyId. It also keeps the subscription's id, ETag and expiry, the same fields
 * D365WebhookResponseModel reads from the reply.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A company's link to Business Central: credentials plus the webhook subscription on one BC
// company's sales invoices.
public class D365IntegrationScenario
{
    [Key]
    public int IntegrationScenarioId { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    /// <summary>
    /// A string here, unrelated in type to the Guid TenantId of CompanyProfile and Company.
    /// </summary>
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string D365CompanyId { get; set; }
    public string SubscriptionId { get; set; }
    public string ODataETag { get; set; }
    public DateTime? SubscriptionDateExpired { get; set; }
    public string InvoiceStatus { get; set; }
    public string DocumentType { get; set; }
    public bool IsAdditionalCreate { get; set; }
    public string AdditionalDocumentType { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
}
