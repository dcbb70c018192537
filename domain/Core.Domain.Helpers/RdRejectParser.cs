using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace valdaRia.Core.Domain.Helpers;

// Splits an RD reject / API error message (the Description of an Error timeline event) into
// error code, title and description. Accepted forms:
//   "ER001 : Title : Description", "ER001 - Title - Description", "ER001 | Title | Description",
//   "[ER001] Title: Description", "ER001: Text" (Title = Description = Text),
//   a JSON object with code/errorCode, title/message and description/detail members.
// The code starts with a letter and contains a digit (e.g. "ER001", "TIV-E0012", "RD_4001"), or
// is a number of 3+ digits; FullErrorCode is the code in upper case.
// Anything else is not parsed (IsParsed = false).
public static class RdRejectParser
{
    private const string CodePattern = @"(?:(?=[A-Za-z0-9_.\-]*\d)[A-Za-z][A-Za-z0-9]*(?:[-_.][A-Za-z0-9]+)*|\d{3,})";

    private static readonly Regex BracketForm = new Regex(
        @"^\[\s*(?<code>" + CodePattern + @")\s*\]\s*[:\-|]?\s*(?<rest>.+)$",
        RegexOptions.Singleline | RegexOptions.Compiled);

    private static readonly Regex SeparatorForm = new Regex(
        @"^(?<code>" + CodePattern + @")\s*(?<sep>[:|]|\s-\s|-)\s*(?<rest>.+)$",
        RegexOptions.Singleline | RegexOptions.Compiled);

    public static RdRejectParseResult Parse(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return RdRejectParseResult.NotParsed(message);
        }

        var text = message.Trim();

        if (text.StartsWith("{"))
        {
            return ParseJson(text) ?? RdRejectParseResult.NotParsed(message);
        }

        var match = BracketForm.Match(text);
        if (!match.Success)
        {
            match = SeparatorForm.Match(text);
        }

        if (!match.Success)
        {
            return RdRejectParseResult.NotParsed(message);
        }

        var code = match.Groups["code"].Value.Trim();
        var (title, description) = SplitTitle(match.Groups["rest"].Value.Trim());
        if (string.IsNullOrEmpty(title))
        {
            return RdRejectParseResult.NotParsed(message);
        }

        return new RdRejectParseResult
        {
            IsParsed = true,
            FullErrorCode = code.ToUpperInvariant(),
            Title = title,
            Description = description
        };
    }

    // "Title : Description" / "Title - Description" / "Title | Description"; a single part is
    // both title and description.
    private static (string Title, string Description) SplitTitle(string rest)
    {
        foreach (var separator in new[] { " : ", " | ", " - ", ": ", "|" })
        {
            var index = rest.IndexOf(separator, StringComparison.Ordinal);
            if (index > 0)
            {
                var title = rest[..index].Trim();
                var description = rest[(index + separator.Length)..].Trim();
                if (title.Length > 0 && description.Length > 0)
                {
                    return (title, description);
                }
            }
        }

        return (rest, rest);
    }

    private static RdRejectParseResult ParseJson(string text)
    {
        JObject json;
        try
        {
            json = JObject.Parse(text);
        }
        catch (Exception)
        {
            return null;
        }

        string Read(params string[] names) => names
            .Select(name => json.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

        var code = Read("code", "errorCode", "error_code");
        var title = Read("title", "message", "errorMessage");
        var description = Read("description", "detail", "details", "errorDescription");
        if (string.IsNullOrEmpty(code) || (title == null && description == null))
        {
            return null;
        }

        return new RdRejectParseResult
        {
            IsParsed = true,
            FullErrorCode = code.ToUpperInvariant(),
            Title = title ?? description,
            Description = description ?? title
        };
    }
}
