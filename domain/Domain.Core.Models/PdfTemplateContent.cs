/*
 * Entity for one language- and version-specific body of a PdfTemplate, linked by PdfTemplateId.
 * RawContent holds the template text itself.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class PdfTemplateContent
{
    [Key]
    public int PdfTemplateContentId { get; set; }
    public int PdfTemplateId { get; set; }
    // Shown to users as "ET" + 3 digits.
    public int DisplayTemplateId { get; set; }
    // "th" or "en".
    public string LanguageCode { get; set; }
    public string RawContent { get; set; }
    /// <summary>
    /// The key is PdfTemplateContentId alone, so one template and language can have several rows
    /// told apart by Version and IsActive.
    /// </summary>
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedByUserId { get; set; }

    [ForeignKey(nameof(PdfTemplateId))]
    public PdfTemplate PdfTemplate { get; set; }
}
