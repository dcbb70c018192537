/*
 * Payload of ShopeeGetBuyerInvoiceInfo; the list starts empty, so a reply without
 * invoice_info_list gives no entries.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.ViewModels;

public class ShopeeBuyerInvoiceInfoResponse
{
    [JsonProperty("invoice_info_list")]
    public List<ShopeeBuyerInvoiceInfo> InvoiceInfoList { get; set; } = new List<ShopeeBuyerInvoiceInfo>();
}
