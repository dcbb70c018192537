/*
 * Sets a customer's template reply-to email, and reads document signing certificates by company
 * code or by customer code.
 */
namespace valdaRia.Delivery.Domain.Interfaces;

public interface IETaxGoToneService
{
    Task UpdateTemplateReplyToAsync(string customerCode, string replyEmail);
    Task<Certificate> DocsignCertificatesByCompanyCodeAsync(string companyCode);
    Task<Certificate> DocsignCertificatesByCustomerCodeAsync(string customerCode);
}
