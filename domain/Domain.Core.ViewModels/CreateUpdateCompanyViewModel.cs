/*
 * Flat input model: identity and tax id, job type and return schedule, auto-send switches for
 * mail, SMS and RD, and zip sizes. It also holds retention days and whether email, SMS number, SMS
 * sending and PDF passwords are allowed.
 */
namespace valdaRia.Domain.Core.ViewModels;

// The company row created with a first profile (ICompanyRepository.AddCompany).
public class CreateUpdateCompanyViewModel
{
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string TaxId { get; set; }
    public bool JobType { get; set; }
    public string CronReturn { get; set; }
    public bool IsAutoSendMail { get; set; }
    public bool IsAutoSendSms { get; set; }
    public bool IsAutoSendRd { get; set; }
    public bool IsDocOne { get; set; }
    /// <summary>
    /// Present here but not on CompanyViewModel, so it does not appear when companies are listed.
    /// </summary>
    public bool IsExternalSftp { get; set; }
    public int SizeZipPdf { get; set; }
    public int SizeZipXml { get; set; }
    public int DayOfRecordDisplay { get; set; }
    public int DayOfKeepFile { get; set; }
    public bool CanEditEmail { get; set; }
    public bool CanEditSmsTelNo { get; set; }
    public bool IsSendSms { get; set; }
    public bool IsSendPdfPassword { get; set; }
}
