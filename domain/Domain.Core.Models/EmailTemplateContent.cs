using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

// One language version of an email template; ET001 (DisplayTemplateId 1) is the built-in default.
public class EmailTemplateContent
{
    [Key]
    public int EmailTemplateContentId { get; set; }
    public int EmailTemplateId { get; set; }
    // Shown to users as "ET" + 3 digits, e.g. 2 -> "ET002".
    public int DisplayTemplateId { get; set; }
    // "0" = Thai, "1" = English.
    public string LanguageCode { get; set; }
    public string MJMLContent { get; set; }
    public int Version { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedByUserId { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedByUserId { get; set; }

    [ForeignKey(nameof(EmailTemplateId))]
    public EmailTemplate EmailTemplate { get; set; }
}
