/*
 * Imported lines keep amounts as text. The computed members parse that text with the invariant
 * culture and are left out of both Newtonsoft and System.Text.Json output, so only the nested
 * objects, Vat and Total are written.
 */
using System.Globalization;

namespace valdaRia.Domain.Core.Models;

// One line of an imported document. The flat members read the nested ones.
public class Detail
{
    /// <summary>
    /// Initialized so the flat members work on a new Detail; they still use ?. because
    /// deserialization can set these objects to null.
    /// </summary>
    public DIncludedSupplyChainTradeLineItem IncludedSupplyChainTradeLineItem { get; set; } = new();
    public DSpecifiedTradeAllowance SpecifiedTradeAllowance { get; set; } = new();
    public decimal? Vat { get; set; }
    public decimal? Total { get; set; }

    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public string Code => IncludedSupplyChainTradeLineItem?.Id;
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public string Name => IncludedSupplyChainTradeLineItem?.Name;
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public string Description => IncludedSupplyChainTradeLineItem?.Description;
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public decimal? UnitPrice => ToDecimal(IncludedSupplyChainTradeLineItem?.ChargeAmount);
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public decimal? Quantity => ToDecimal(IncludedSupplyChainTradeLineItem?.BilledQuantity);
    [Newtonsoft.Json.JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
    public decimal? Discount => ToDecimal(SpecifiedTradeAllowance?.ActualAmount);

    /// <summary>
    /// Returns null for null, empty or unparsable text. NumberStyles.Number allows a thousands
    /// separator and a decimal point, so "1,234.50" gives 1234.50, while "12abc" gives null.
    /// </summary>
    private static decimal? ToDecimal(string value) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : null;
}
