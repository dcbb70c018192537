using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// An import token naming the company, product and template a delivery belongs to.
public class TemplateToken
{
    [Key]
    public string Token { get; set; }
    public string CompanyCode { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedBy { get; set; }
}
