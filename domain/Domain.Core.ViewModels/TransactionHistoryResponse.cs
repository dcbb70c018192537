/*
 * A data-only billing row: no field is computed here, so Total is kept as given rather than
 * derived from PackagePrice and OverPackagePrice.
 */
namespace valdaRia.Domain.Core.ViewModels;

// One billing-period row of a customer (from TransactionCalculateHistories).
public class TransactionHistoryResponse
{
    public int Id { get; set; }
    public string CompanyCode { get; set; }
    public string CustomerNumber { get; set; }
    public string CustomerName { get; set; }
    public string Package { get; set; }
    public DateTime DateStart { get; set; }
    public DateTime DateEnd { get; set; }
    public int Transaction { get; set; }
    public decimal PackagePrice { get; set; }
    /// <summary>
    /// A count of transactions, unlike OverPackagePrice, which is a decimal amount.
    /// </summary>
    public int OverPackage { get; set; }
    public decimal OverPackagePrice { get; set; }
    public decimal Total { get; set; }
    public DateTime DateCreated { get; set; }
}
