namespace valdaRia.Domain.Core.ViewModels;

// One row of the sales-VAT workbook (mapped from ReportJobTaskDaily). DataType is "Base" or
// "Reference"; Ordering/SubOrdering and Note are filled while the report is built.
public class ReportDto
{
    public DateTime DateDocument { get; set; }
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BuyerName { get; set; }
    public string SellerTaxNo { get; set; }
    public string SellerName { get; set; }
    public decimal Price { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
    public string DataType { get; set; }
    public string RefDocumentNo { get; set; }
    public DateTime? RefDocumentDate { get; set; }
    public string DisplayName { get; set; }
    public DateTime DateCreated { get; set; }
    public string GroupName { get; set; }
    public string Purpose { get; set; }
    public int StatusId { get; set; }
    public int Ordering { get; set; }
    public int SubOrdering { get; set; }
    public string Note { get; set; }

    // A separate copy; changing the copy leaves this row as it is.
    public ReportDto Clone() => (ReportDto)MemberwiseClone();
}
