/*
 * Shopee's answer for one order; OrderSn ties the entry to the order named in ShopeeQuery.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

// The tax invoice a buyer requested for one order.
public class ShopeeBuyerInvoiceInfo
{
    [JsonProperty("order_sn")]
    public string OrderSn { get; set; }
    [JsonProperty("invoice_type")]
    public string InvoiceType { get; set; }
    [JsonProperty("is_requested")]
    public bool IsRequested { get; set; }
    /// <summary>
    /// Error is set per order, so each entry of the list has to be checked on its own.
    /// </summary>
    [JsonProperty("error")]
    public string Error { get; set; }
    [JsonProperty("invoice_detail")]
    public ShopeeBuyerInvoiceDetail InvoiceDetail { get; set; }
}
