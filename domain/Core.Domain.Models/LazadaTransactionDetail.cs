/*
 * One finance transaction row as Newtonsoft.Json reads it; JsonProperty maps each key, including
 * the mixed-case VAT_in_amount, WHT_amount and orderItem_no.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// One row of Lazada /finance/transaction/details/get.
public class LazadaTransactionDetail
{
    /// <summary>
    /// The date stays as text; no parsing or time zone handling happens here.
    /// </summary>
    [JsonProperty("transaction_date")]
    public string TransactionDate { get; set; }
    [JsonProperty("transaction_type")]
    public string TransactionType { get; set; }
    [JsonProperty("transaction_number")]
    public string TransactionNumber { get; set; }
    [JsonProperty("fee_name")]
    public string FeeName { get; set; }
    /// <summary>
    /// Amount, VatInAmount and WhtAmount are non-nullable decimals, so a missing key reads as 0.
    /// </summary>
    [JsonProperty("amount")]
    public decimal Amount { get; set; }
    [JsonProperty("VAT_in_amount")]
    public decimal VatInAmount { get; set; }
    [JsonProperty("WHT_amount")]
    public decimal WhtAmount { get; set; }
    [JsonProperty("paid_status")]
    public string PaidStatus { get; set; }
    /// <summary>
    /// Order and order item numbers are strings here, unlike the long ids of LazadaOrder.
    /// </summary>
    [JsonProperty("order_no")]
    public string OrderNo { get; set; }
    [JsonProperty("orderItem_no")]
    public string OrderItemNo { get; set; }
    [JsonProperty("seller_sku")]
    public string SellerSku { get; set; }
    [JsonProperty("lazada_sku")]
    public string LazadaSku { get; set; }
    [JsonProperty("statement")]
    public string Statement { get; set; }
    [JsonProperty("comment")]
    public string Comment { get; set; }
}
