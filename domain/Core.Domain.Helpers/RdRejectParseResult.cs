/*
 * Outcome of RdRejectParser.Parse. NotParsed keeps the original message in Description, with
 * IsParsed false and the other fields null.
 */
namespace valdaRia.Core.Domain.Helpers;

public class RdRejectParseResult
{
    public bool IsParsed { get; set; }
    public string FullErrorCode { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }

    public static RdRejectParseResult NotParsed(string message) => new RdRejectParseResult { IsParsed = false, Description = message };
}
