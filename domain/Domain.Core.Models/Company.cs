/*
 * A tenant company row: identity, folders and schedules for batch work, file-name formats,
 * automatic delivery switches, size and retention limits, and feature flags. TenantId is not a
 * column; it re-exposes GuId, so it never returns null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class Company
{
    [Key]
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string CompanySymbol { get; set; }
    public string TaxId { get; set; }
    // Tenant id (the Client Portal's, shared by the tenant's companies); CompanyProfile.TenantId points at it.
    public Guid GuId { get; set; }
    /// <summary>
    /// Unmapped, read-only view of GuId with the same nullable type as CompanyProfile.TenantId, so
    /// the two compare without a cast.
    /// </summary>
    [NotMapped]
    public Guid? TenantId => GuId;
    public int? RefClientId { get; set; }
    public string CustomerCode { get; set; }
    public string CertificateCustomerCode { get; set; }
    public bool JobType { get; set; }
    public string BasePath { get; set; }
    public string InputPath { get; set; }
    public string OutputPath { get; set; }
    public string WorkflowPath { get; set; }
    public string CronGenerateBatch { get; set; }
    public string CronReturn { get; set; }
    public string PdfNameFormat { get; set; }
    public string XmlNameFormat { get; set; }
    public string ReportNameFormat { get; set; }
    public string RdReportNameFormat { get; set; }
    public bool IsAutoSendMail { get; set; }
    /// <summary>
    /// IsAutoSendMail, IsAutoSendSms and IsAutoSendRd are company-wide switches; CompanyProfile has
    /// its own IsSendSms and AutoSendRdType settings.
    /// </summary>
    public bool IsAutoSendSms { get; set; }
    public bool IsAutoSendRd { get; set; }
    public bool IsDocOne { get; set; }
    public bool IsExternalSftp { get; set; }
    public string EmailAlert { get; set; }
    public int Hsmslot { get; set; }
    public int SizeZipXml { get; set; }
    public int SizeZipPdf { get; set; }
    public int DayOfRecordDisplay { get; set; }
    public int DayOfKeepFile { get; set; }
    public bool CanEditEmail { get; set; }
    public bool CanEditSmsTelNo { get; set; }
    public string SubDomain { get; set; }
    public string HashKey { get; set; }
    /// <summary>
    /// Stored as the combined bit value; for example, 9 means CreateCompany plus PostEReviseAllow,
    /// and HasFlag tests a single feature.
    /// </summary>
    public EnabledFeatures EnabledFeatures { get; set; }
    public bool IsOnboardingCompleted { get; set; }
    public string CreatedByEnv { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
