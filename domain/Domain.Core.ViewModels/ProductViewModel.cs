/*
 * Input for creating a product; the nullable flags, sizes and ids may be left unset as null, while
 * WorkingFlag and IsActive always carry a value, 0 and false when not given.
 */
namespace valdaRia.Domain.Core.ViewModels;

// A product to create (mapped onto Product by name).
public class ProductViewModel
{
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    public string ProductName { get; set; }
    public string ProductGroupName { get; set; }
    public int WorkingFlag { get; set; }
    public bool? IsPdf { get; set; }
    public bool? IsXml { get; set; }
    public bool? IsSigning { get; set; }
    public bool? IsPdfa3 { get; set; }
    /// <summary>
    /// Width and height stay null when not posted, and nothing here ties them to IsPdfa3 being set.
    /// </summary>
    public int? Pdfa3width { get; set; }
    public int? Pdfa3height { get; set; }
    public bool? IsZipXml { get; set; }
    public bool? IsZipPdf { get; set; }
    public int? SignatureAppearanceId { get; set; }
    public bool? IsAutoSendMail { get; set; }
    public bool? IsAutoSendSms { get; set; }
    public bool? IsAutoSendRd { get; set; }
    public bool? IsDocOne { get; set; }
    public int? SmstemplateId { get; set; }
    public string SmsSenderId { get; set; }
    public bool IsActive { get; set; }
}
