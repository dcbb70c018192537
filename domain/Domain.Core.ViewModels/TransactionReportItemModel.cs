/*
 * One point of a document type's transaction chart, both axes held as text.
 */
namespace valdaRia.Domain.Core.ViewModels;

public class TransactionReportItemModel
{
    public string AxisX { get; set; }
    public string AxisY { get; set; }
}
