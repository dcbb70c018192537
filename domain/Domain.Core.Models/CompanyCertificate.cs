/*
 * A certificate file uploaded for a company and tax id, tracked through payment, approval,
 * cancellation and active state.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class CompanyCertificate
{
    [Key]
    public int CompanyCertificateId { get; set; }
    public string CompanyCode { get; set; }
    public string TaxId { get; set; }
    public string FileName { get; set; }
    // Files uploaded together share one batch.
    public Guid BatchId { get; set; }
    /// <summary>
    /// Named for the batch, so it describes the whole BatchId group rather than this one file.
    /// </summary>
    public bool BatchIsPaid { get; set; }
    public bool IsApprove { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedBy { get; set; }
}
