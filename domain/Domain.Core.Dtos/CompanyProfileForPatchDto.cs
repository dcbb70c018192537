/*
 * Holds only the profile members a patch may change. Key, tax id, branch, logo, certificate
 * approval, LINE and custom-domain members are absent, so a patch on this shape cannot reach them.
 */
namespace valdaRia.Domain.Core.Dtos;

// The members of a company profile a JSON patch may change (mapped both ways with
// CompanyProfile).
public class CompanyProfileForPatchDto
{
    public string CompanyName { get; set; }
    public string CompanyNameEn { get; set; }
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
    public bool? IsUseCustomTemplate { get; set; }
    public AutoSendRdType? AutoSendRdType { get; set; }
    /// <summary>
    /// Paired with AutoSendRdType, as on CompanyProfile.
    /// </summary>
    public int? AutoSendRdCustomDay { get; set; }
    public CertType? CertType { get; set; }
    public bool? IsSendSms { get; set; }
    /// <summary>
    /// This is a plain bool, like CompanyProfile.IsSendPdfPassword, while the other flags here are
    /// nullable as on the entity, so this member has no unset state.
    /// </summary>
    public bool IsSendPdfPassword { get; set; }
    public string ReplyEmail { get; set; }
}
