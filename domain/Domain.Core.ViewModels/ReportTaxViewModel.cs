/*
 * Carries data only: Total is stored as given and is not derived here from Price and Vat, and
 * BranchNo stays null unless set.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One document row of the monthly sales-VAT xlsx.
public class ReportTaxViewModel
{
    public string DocumentNo { get; set; }
    public string DocumentType { get; set; }
    public DateTime DateDocument { get; set; }
    public string BuyerName { get; set; }
    public string BuyerTaxNo { get; set; }
    public string BranchNo { get; set; }
    public decimal Price { get; set; }
    public decimal Vat { get; set; }
    public decimal Total { get; set; }
}
