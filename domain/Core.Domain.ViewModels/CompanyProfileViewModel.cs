using Microsoft.AspNetCore.Http;

namespace valdaRia.Core.Domain.ViewModels;

// A company profile (seller branch) as edited on screen. BranchCode, Address and AddressEn are
// the profile's BranchNo, Address1 and Address1En; ImageFile is an uploaded logo.
public class CompanyProfileViewModel
{
    public int? CompanyProfileId { get; set; }
    public string CompanyCode { get; set; }
    public Guid? TenantId { get; set; }
    public string CompanyName { get; set; }
    public string CompanyNameEn { get; set; }
    public string TaxId { get; set; }
    public string BranchCode { get; set; }
    public string BuildingNumber { get; set; }
    public string BuildingName { get; set; }
    public string Address { get; set; }
    public string Address2 { get; set; }
    public string AddressEn { get; set; }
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
    public string ImageAvatar { get; set; }
    public IFormFile ImageFile { get; set; }
    public bool? IsUseCustomTemplate { get; set; }
    public bool? IsRequestCertificateProcess { get; set; }
    public DateTime? DateCerRequest { get; set; }
    public AutoSendRdType? SendRdType { get; set; }
    public int? SendRdCustomDay { get; set; }
    public bool? IsSendSms { get; set; }
    public bool? IsSendPdfPassword { get; set; }
    public string LineLiff { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    // Set when the profile is added to an existing company, so no new company is created.
    public bool IsFromAddProfile { get; set; }
    public CertificateSummaryViewModel CertificateSummary { get; set; }
}
