/*
 * Current, PageSize and Total are the paging figures as sent, and DataList stays an empty list
 * when the key is missing.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

// Reply data of Lazada /promotion/vouchers/get (one page).
public class LazadaSellerVoucherListData
{
    [JsonProperty("current")]
    public int Current { get; set; }
    [JsonProperty("page_size")]
    public int PageSize { get; set; }
    [JsonProperty("total")]
    public int Total { get; set; }
    [JsonProperty("data_list")]
    public List<LazadaSellerVoucher> DataList { get; set; } = new List<LazadaSellerVoucher>();
}
