/*
 * Entity recording one SMS send of a document to one number. It has its own generated key, so one
 * document can have several rows.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// One SMS send of a document to one number.
public class SmsDeliveryReport
{
    [Key]
    public long Id { get; set; }
    /// <summary>
    /// Product and template are kept on the row, so sends can be grouped by them without joining
    /// the document.
    /// </summary>
    public string EtaxNo { get; set; }
    public string DocumentNo { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string SmstelNo { get; set; }
    // 2003 queuing, 9203 failed, 9999 delivered.
    public int StatusId { get; set; }
    public string Message { get; set; }
    public int SendCount { get; set; }
    public DateTime? DateSent { get; set; }
    public DateTime? DateModified { get; set; }
}
