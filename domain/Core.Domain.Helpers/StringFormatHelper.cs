using System.Text;

namespace valdaRia.Core.Domain.Helpers;

public static class StringFormatHelper
{
    // Characters that are not allowed in a file name on Windows or Linux.
    private static readonly HashSet<char> InvalidFileNameChars =
        new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }));

    // Replaces every character that cannot appear in a file name (and control characters) with
    // '_', e.g. "INV/01:A" -> "INV_01_A". Null or empty input is returned as it is.
    public static string ToSafeFileName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        var builder = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            builder.Append(InvalidFileNameChars.Contains(c) || char.IsControl(c) ? '_' : c);
        }

        return builder.ToString().Trim();
    }

    // Builds a document file name (without extension) from a name format of the product or
    // company (PdfNameFormat / XmlNameFormat). Placeholders, case-insensitive:
    //   {{Name}}, {{DocumentNo}}  the document number (documentNo, else detail.DocumentNo)
    //   {{DocumentType}}          the document type code
    //   {{Date}}, {{DocumentDate}} the document date (documentDate, else DateDocument as yyyyMMdd)
    //   {{ETaxNo}}                the job number
    //   {{CompanyCode}}, {{SellerTaxNo}}, {{BuyerTaxNo}}, {{RefDocumentNo}}, {{ProductCode}}, {{TemplateNo}}
    // With toSafeFileName the result goes through ToSafeFileName.
    public static string FormatFileName(string format, JobTaskDetail detail, string documentDate = null, string documentNo = null, bool toSafeFileName = true)
    {
        if (string.IsNullOrEmpty(format))
        {
            format = "{{Name}}";
        }

        var number = documentNo ?? detail?.DocumentNo ?? string.Empty;
        var date = documentDate ?? (detail != null ? detail.DateDocument.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty);

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = number,
            ["DocumentNo"] = number,
            ["DocumentType"] = detail?.DocumentType,
            ["Date"] = date,
            ["DocumentDate"] = date,
            ["ETaxNo"] = detail?.EtaxNo,
            ["CompanyCode"] = detail?.CompanyCode,
            ["SellerTaxNo"] = detail?.SellerTaxNo,
            ["BuyerTaxNo"] = detail?.BuyerTaxNo,
            ["RefDocumentNo"] = detail?.RefDocumentNo,
            ["ProductCode"] = detail?.ProductCode,
            ["TemplateNo"] = detail?.TemplateNo,
        };

        var result = System.Text.RegularExpressions.Regex.Replace(format, @"\{\{\s*(\w+)\s*\}\}", match =>
            values.TryGetValue(match.Groups[1].Value, out var value) ? value ?? string.Empty : match.Value);

        return toSafeFileName ? ToSafeFileName(result) : result;
    }
}
