// Stands in for the valdaRia Tone (e-Tax Go / DocSign) service client: reply-to of custom mail templates and signing certificates, kept in ToneState.
using valdaRia.Delivery.Domain.Interfaces;
using valdaRia.Delivery.Domain.Models.DocSign;
using valdaRia.Stubs.Services.Delivery;

namespace valdaRia.Delivery.Application.Services;

public class ValdaRiaToneService : IETaxGoToneService
{
    private readonly ToneState state;

    public ValdaRiaToneService() : this(ToneState.Instance)
    {
    }

    public ValdaRiaToneService(ToneState state)
    {
        this.state = state ?? ToneState.Instance;
    }

    public Task UpdateTemplateReplyToAsync(string customerCode, string replyEmail)
    {
        if (string.IsNullOrWhiteSpace(customerCode))
            throw new ArgumentException("A customer code is required.", nameof(customerCode));
        state.SetReplyTo(customerCode, replyEmail);
        return Task.CompletedTask;
    }

    // The certificate registered for the company code, or null.
    public Task<Certificate> DocsignCertificatesByCompanyCodeAsync(string companyCode)
    {
        return Task.FromResult(state.GetCompanyCertificate(companyCode));
    }

    // The certificate registered for the customer code, or null.
    public Task<Certificate> DocsignCertificatesByCustomerCodeAsync(string customerCode)
    {
        return Task.FromResult(state.GetCustomerCertificate(customerCode));
    }
}
