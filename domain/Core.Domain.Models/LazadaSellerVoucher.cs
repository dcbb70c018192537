/*
 * One seller voucher of the voucher list page, mapped key by key by Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace valdaRia.Core.Domain.Models;

public class LazadaSellerVoucher
{
    [JsonProperty("id")]
    public long Id { get; set; }
    [JsonProperty("voucher_name")]
    public string VoucherName { get; set; }
    [JsonProperty("voucher_type")]
    public string VoucherType { get; set; }
    [JsonProperty("voucher_discount_type")]
    public string VoucherDiscountType { get; set; }
    [JsonProperty("status")]
    public string Status { get; set; }
    /// <summary>
    /// The money and percentage fields are nullable, so a missing key reads as null rather than
    /// zero.
    /// </summary>
    [JsonProperty("offering_money_value_off")]
    public decimal? OfferingMoneyValueOff { get; set; }
    [JsonProperty("offering_percentage_discount_off")]
    public decimal? OfferingPercentageDiscountOff { get; set; }
    [JsonProperty("criteria_over_money")]
    public decimal? CriteriaOverMoney { get; set; }
    /// <summary>
    /// Period times are whole numbers as sent; nothing here converts them to DateTime.
    /// </summary>
    [JsonProperty("period_start_time")]
    public long? PeriodStartTime { get; set; }
    [JsonProperty("period_end_time")]
    public long? PeriodEndTime { get; set; }
}
