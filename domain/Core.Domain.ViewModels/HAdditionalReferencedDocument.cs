namespace valdaRia.Core.Domain.ViewModels;

// The document this one replaces or adjusts.
public class HAdditionalReferencedDocument
{
    public string IssueAssignedId { get; set; }
    public string IssueDateTime { get; set; }
    public string TypeCode { get; set; }
}
