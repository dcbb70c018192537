/*
 * Entity for a supported language, keyed by a numeric id and named by culture code.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class Language
{
    [Key]
    public long LanguageId { get; set; }
    // Culture code, e.g. "th-TH", "en-GB".
    public string UniqueCode { get; set; }
    public string LanguageName { get; set; }
}
