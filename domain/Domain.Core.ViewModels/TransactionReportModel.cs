namespace valdaRia.Domain.Core.ViewModels;

// The transaction chart of one document type.
public class TransactionReportModel
{
    public string Code { get; set; }
    public string Symbol { get; set; }
    public string Name { get; set; }
    public List<TransactionReportItemModel> Items { get; set; } = new();
}
