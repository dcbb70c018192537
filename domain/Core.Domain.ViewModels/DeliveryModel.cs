namespace valdaRia.Core.Domain.ViewModels;

// One delivery of an import: how its documents are sent and the documents themselves.
public class DeliveryModel
{
    public string eTaxNo { get; set; }
    public string RefDocumentNo { get; set; }
    public DeliveryInfo DeliveryInfo { get; set; } = new();
    public List<Document> Documents { get; set; } = new();
}
