/*
 * Entity for a product template setup, keyed by ProductCode and TemplateNo together, so one
 * product code can carry several templates. It sets the output naming formats and the files to
 * produce: PDF, XML, PDF/A-3, zipped copies and signing. It also sets which deliveries go out
 * automatically. JobTask keeps its own copy of WorkingFlag taken at import.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

[PrimaryKey(nameof(ProductCode), nameof(TemplateNo))]
public class Product
{
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyProfileCode { get; set; }
    public string ProductName { get; set; }
    public string ProductGroupName { get; set; }
    // Flags of Workings.
    public int WorkingFlag { get; set; }
    public string BasePath { get; set; }
    public string PdfNameFormat { get; set; }
    public string XmlNameFormat { get; set; }
    public string ReportNameFormat { get; set; }
    /// <summary>
    /// These flags are nullable, so null is a third state apart from false, and each reader must
    /// choose how to treat it.
    /// </summary>
    public bool? IsPdf { get; set; }
    public bool? IsXml { get; set; }
    public bool? IsSigning { get; set; }
    public bool? IsPdfa3 { get; set; }
    public int? Pdfa3width { get; set; }
    public int? Pdfa3height { get; set; }
    public bool? IsZipXml { get; set; }
    public bool? IsZipPdf { get; set; }
    public int? SignatureAppearanceId { get; set; }
    public bool? IsAutoSendMail { get; set; }
    public bool? IsAutoSendSms { get; set; }
    public bool? IsAutoSendRd { get; set; }
    public bool? IsDocOne { get; set; }
    public int? EmailTemplateId { get; set; }
    public int? SmstemplateId { get; set; }
    public string SmsSenderId { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
