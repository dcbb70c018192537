namespace valdaRia.Core.Domain.Models.Enums;

public enum CertType
{
    // The company's own certificate.
    Standard = 0,
    // Signing with valdaRia's certificate.
    Advanced = 1
}
