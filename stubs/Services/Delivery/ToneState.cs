// Stands in for the records of the valdaRia Tone (DocSign) service: signing certificates and mail-template reply-to addresses.
using valdaRia.Delivery.Domain.Models.DocSign;

namespace valdaRia.Stubs.Services.Delivery;

/// <summary>
/// Certificates by company code and by customer code, and the reply-to address last set for a
/// customer's mail template. Empty until a test adds entries.
/// </summary>
public class ToneState
{
    public static ToneState Instance { get; } = new ToneState();

    private readonly object gate = new object();
    private readonly Dictionary<string, Certificate> byCompanyCode = new Dictionary<string, Certificate>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Certificate> byCustomerCode = new Dictionary<string, Certificate>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> replyTo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public void SetCompanyCertificate(string companyCode, Certificate certificate) => Set(byCompanyCode, companyCode, certificate);
    public void SetCustomerCertificate(string customerCode, Certificate certificate) => Set(byCustomerCode, customerCode, certificate);

    public Certificate GetCompanyCertificate(string companyCode) => Get(byCompanyCode, companyCode);
    public Certificate GetCustomerCertificate(string customerCode) => Get(byCustomerCode, customerCode);

    public void SetReplyTo(string customerCode, string replyEmail)
    {
        lock (gate)
        {
            replyTo[customerCode ?? string.Empty] = replyEmail;
        }
    }

    public string GetReplyTo(string customerCode)
    {
        lock (gate)
        {
            return replyTo.TryGetValue(customerCode ?? string.Empty, out var email) ? email : null;
        }
    }

    public void Reset()
    {
        lock (gate)
        {
            byCompanyCode.Clear();
            byCustomerCode.Clear();
            replyTo.Clear();
        }
    }

    private void Set(Dictionary<string, Certificate> map, string key, Certificate certificate)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        lock (gate)
        {
            if (certificate == null)
                map.Remove(key);
            else
                map[key] = Copy(certificate);
        }
    }

    private Certificate Get(Dictionary<string, Certificate> map, string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        lock (gate)
        {
            return map.TryGetValue(key, out var certificate) ? Copy(certificate) : null;
        }
    }

    private static Certificate Copy(Certificate c) => new Certificate
    {
        CertificateLabel = c.CertificateLabel,
        DateValidFrom = c.DateValidFrom,
        DateExpired = c.DateExpired
    };
}
