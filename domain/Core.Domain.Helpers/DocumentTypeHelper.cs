/*
 * Maps e-Tax document type codes to English, Thai and short names through a single table whose
 * keys compare case-insensitively, so "t01" finds the same entry as "T01". Each lookup returns its
 * input unchanged when it is null or not in the table, e.g. "999" comes back as "999".
 */
namespace valdaRia.Core.Domain.Helpers;

// Names of the e-Tax document type codes (RD codes: 380, 388, 80, 81, T01-T06). An unknown code
// is returned as it is.
public static class DocumentTypeHelper
{
    /// <summary>
    /// One entry per code holds all three names, so a code added here becomes known to every lookup
    /// at once.
    /// </summary>
    private static readonly Dictionary<string, (string English, string Thai, string Initial)> Names =
        new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["380"] = ("Invoice", "ใบแจ้งหนี้", "INV"),
            ["388"] = ("Tax Invoice", "ใบกำกับภาษี", "TIV"),
            ["80"] = ("Debit Note", "ใบเพิ่มหนี้", "DN"),
            ["81"] = ("Credit Note", "ใบลดหนี้", "CN"),
            ["T01"] = ("Receipt", "ใบรับ (ใบเสร็จรับเงิน)", "RCT"),
            ["T02"] = ("Invoice/Tax Invoice", "ใบแจ้งหนี้/ใบกำกับภาษี", "INV-TIV"),
            ["T03"] = ("Receipt/Tax Invoice", "ใบเสร็จรับเงิน/ใบกำกับภาษี", "RCT-TIV"),
            ["T04"] = ("Delivery Order/Tax Invoice", "ใบส่งของ/ใบกำกับภาษี", "DO-TIV"),
            ["T05"] = ("Abbreviated Tax Invoice", "ใบกำกับภาษีอย่างย่อ", "ABB"),
            ["T06"] = ("Receipt/Abbreviated Tax Invoice", "ใบเสร็จรับเงิน/ใบกำกับภาษีอย่างย่อ", "RCT-ABB"),
        };

    public static string GetDocumentNameByType(string documentType)
    {
        // The null test comes first because a Dictionary lookup throws on a null key.
        return documentType != null && Names.TryGetValue(documentType, out var names) ? names.English : documentType;
    }

    public static string GetThaiDocumentNameByType(string documentType)
    {
        return documentType != null && Names.TryGetValue(documentType, out var names) ? names.Thai : documentType;
    }

    // Short name used in report file names, e.g. "TIV" for 388.
    public static string GetInitialDocumentNameByType(string documentType)
    {
        return documentType != null && Names.TryGetValue(documentType, out var names) ? names.Initial : documentType;
    }
}
