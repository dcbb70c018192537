/*
 * Tracks the result of emailing a document (EtaxNo, DocumentNo) to an address: the template used,
 * the status, a message and a send count.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One email send of a document to one address.
public class EmailDeliveryReport
{
    [Key]
    public long Id { get; set; }
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string EmailAddress { get; set; }
    public int EmailTemplateId { get; set; }
    // DeliveryStatus
    public int StatusId { get; set; }
    public string Message { get; set; }
    public int SendCount { get; set; }
    /// <summary>
    /// Nullable, so a row can exist before any send time is recorded.
    /// </summary>
    public DateTime? DateSent { get; set; }
    public DateTime? DateModified { get; set; }
}
