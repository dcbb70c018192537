/*
 * EF Core entity keyed by Id. It stores a Transaction count and an OverTransaction count, each
 * with its own price. Nothing in this class derives Total from those fields, so Total holds
 * whatever value was written.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// A company's billed transaction count for one billing period.
public class TransactionCalculateHistories
{
    [Key]
    public int Id { get; set; }
    public string CompanyCode { get; set; }
    public string CompanyName { get; set; }
    public string CustomerCode { get; set; }
    public string Package { get; set; }
    public DateTime DateStart { get; set; }
    public DateTime DateEnd { get; set; }
    public int Transaction { get; set; }
    public decimal TransactionPrice { get; set; }
    public int OverTransaction { get; set; }
    public decimal OverTransactionPrice { get; set; }
    public decimal Total { get; set; }
    public DateTime DateCreated { get; set; }
}
