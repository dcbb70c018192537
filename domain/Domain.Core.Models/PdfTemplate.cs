/*
 * Entity for a company's named PDF template, which owns its content rows in PdfTemplateContents.
 * IsActive and IsDefault apply to the template as a whole.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class PdfTemplate
{
    [Key]
    public int PdfTemplateId { get; set; }
    public string CompanyCode { get; set; }
    public string TemplateName { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedByUserId { get; set; }
    public DateTime? DateModified { get; set; }
    public string ModifiedByUserId { get; set; }

    public ICollection<PdfTemplateContent> PdfTemplateContents { get; set; } = new List<PdfTemplateContent>();
}
