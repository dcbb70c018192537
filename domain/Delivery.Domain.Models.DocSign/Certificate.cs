/*
 * A signing certificate's label and its validity period, from DateValidFrom to DateExpired.
 */
namespace valdaRia.Delivery.Domain.Models.DocSign;

public class Certificate
{
    public string CertificateLabel { get; set; }
    public DateTime DateValidFrom { get; set; }
    public DateTime DateExpired { get; set; }
}
