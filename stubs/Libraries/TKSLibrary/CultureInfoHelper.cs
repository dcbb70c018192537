// Stand-in for the TKSLibrary helper library: fixed English and Thai cultures for formatting.
using System.Globalization;

namespace TKSLibrary;

public static class CultureInfoHelper
{
    /// <summary>en-US: Gregorian dates ("20240131").</summary>
    public static CultureInfo CultureInfoEN { get; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>th-TH: Thai month names and Buddhist-era years ("31 ม.ค. 2567").</summary>
    public static CultureInfo CultureInfoTH { get; } = CultureInfo.GetCultureInfo("th-TH");
}
