/*
 * One failed document in that mail, with its send time pre-formatted as text.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class EmailReportItemModel
{
    public string DocNo { get; set; }
    public string BuyerName { get; set; }
    // "dd/MM/yyyy HH:mm".
    public string SendTime { get; set; }
    public string Reason { get; set; }
}
