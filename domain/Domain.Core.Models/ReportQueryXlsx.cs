/*
 * Every filter field is nullable, so a request may leave any of them unset.
 */
namespace valdaRia.Domain.Core.Models;

// Filter of an xlsx export.
public class ReportQueryXlsx
{
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    public string ProductCode { get; set; }
    public string TemplateNo { get; set; }
    public string Search { get; set; }
}
