namespace valdaRia.Core.Domain.ViewModels;

// Id is the document number, TypeCode the document type (e.g. "380", "T01").
public class HExchangedDocument
{
    public string Id { get; set; }
    public string TypeCode { get; set; }
    public string IssueDateTime { get; set; }
    public string Purpose { get; set; }
    public string PurposeCode { get; set; }
    // Culture of the document, e.g. "th-TH"; empty means "th-TH".
    public string LanguageCode { get; set; }
}
