namespace valdaRia.Domain.Core.ViewModels;

// Looks up the latest detail of each given document number.
public class DocumentSearchRequest
{
    public List<string> DocumentNos { get; set; } = new();
    public string DocumentType { get; set; }
}
