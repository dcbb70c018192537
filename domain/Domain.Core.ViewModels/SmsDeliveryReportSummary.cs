/*
 * Carries one SMS delivery row as data only. StatusGroup is stored as given, beside the finer
 * StatusId, and nothing here derives one from the other.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One SMS delivery row. StatusGroup: 0 waiting, 1 success, 2 failed, 3 cancelled.
public class SmsDeliveryReportSummary
{
    public string EtaxNo { get; set; }
    public DateTime DateCycle { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string BuyerName { get; set; }
    public string SmstelNo { get; set; }
    public DateTime DateStart { get; set; }
    public int StatusId { get; set; }
    /// <summary>
    /// Values outside 0 to 3 are not rejected here.
    /// </summary>
    public int StatusGroup { get; set; }
    public string Message { get; set; }
}
