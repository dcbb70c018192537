namespace valdaRia.Core.Domain.ViewModels;

// An import request: one or more deliveries, each with its documents.
public class DataImportModel
{
    public List<DeliveryModel> DeliveryModels { get; set; } = new();
    public DateTime? DateCycle { get; set; }
    public string InputFileName { get; set; }
}
