/*
 * One seller profile under a tenant company, holding Thai and English names and address, contact
 * data, branding, certificate state, the RD sending schedule, delivery options, LINE settings and
 * a custom sender domain. It reaches its Company through TenantId, which holds Company.GuId, while
 * CompanyCode is the profile's own code.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class CompanyProfile
{
    [Key]
    public int CompanyProfileId { get; set; }
    // Profile code, e.g. "GO000010001" (tenant company code + 4 digits).
    public string CompanyCode { get; set; }
    // Company.GuId of the tenant company.
    public Guid? TenantId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameEn { get; set; }
    public string TaxId { get; set; }
    public string BranchNo { get; set; }
    public string BuildingNumber { get; set; }
    public string BuildingName { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string Address1En { get; set; }
    public string Address2En { get; set; }
    public string Alley { get; set; }
    public string Village { get; set; }
    public string VillageNumber { get; set; }
    public string Street { get; set; }
    public string ProvinceCode { get; set; }
    public string DistrictCode { get; set; }
    public string SubDistrictCode { get; set; }
    public string PostCode { get; set; }
    public string CountryCode { get; set; }
    public string PhoneNumber { get; set; }
    public string FaxNumber { get; set; }
    public string ThemeColor { get; set; }
    public string LogoFileName { get; set; }
    /// <summary>
    /// IsCerRequest and DateCerRequest record a certificate request, and IsValdaRiaCertApproved
    /// records its approval state.
    /// </summary>
    public bool? IsCerRequest { get; set; }
    public DateTime? DateCerRequest { get; set; }
    public bool? IsUseCustomTemplate { get; set; }
    /// <summary>
    /// Paired with AutoSendRdCustomDay; CompanyProfileRdDate carries the same pair plus the next
    /// send date.
    /// </summary>
    public AutoSendRdType? AutoSendRdType { get; set; }
    public int? AutoSendRdCustomDay { get; set; }
    public CertType? CertType { get; set; }
    public CertApprove? IsValdaRiaCertApproved { get; set; }
    public bool? IsSendSms { get; set; }
    /// <summary>
    /// A plain bool, unlike the nullable flags around it, so it has no unset state.
    /// </summary>
    public bool IsSendPdfPassword { get; set; }
    // Comma separated LIFF ids: "<liff-id-1>,<liff-id-2>".
    public string LineLiff { get; set; }
    public string LineChanelAccessToken { get; set; }
    public string ReplyEmail { get; set; }
    /// <summary>
    /// The three Custom members describe a sender domain. IsActiveCustomDomain is nullable, so null
    /// and false are separate states.
    /// </summary>
    public string CustomDomain { get; set; }
    public string CustomSenderName { get; set; }
    public string CustomName { get; set; }
    public bool? IsActiveCustomDomain { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
