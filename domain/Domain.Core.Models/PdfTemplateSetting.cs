using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// Which PDF template (by DisplayTemplateId) a company profile uses for a document code.
public class PdfTemplateSetting
{
    [Key]
    public int PdfTemplateSettingId { get; set; }
    public string CompanyProfileId { get; set; }
    public string CompanyCode { get; set; }
    public string DocumentCode { get; set; }
    public int TemplateId { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedByUserId { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedByUserId { get; set; }
}
