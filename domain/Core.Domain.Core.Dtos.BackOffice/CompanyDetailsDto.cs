/*
 * A back-office view of one company's details; RefClientId is nullable, so a company without that
 * reference carries null rather than zero.
 */
namespace valdaRia.Core.Domain.Core.Dtos.BackOffice;

public class CompanyDetailsDto
{
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string CompanySymbol { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string TaxId { get; set; }
    public string CertificateCustomerCode { get; set; }
    public int? RefClientId { get; set; }
    public string CustomerCode { get; set; }
}
