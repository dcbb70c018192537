/*
 * Tax line of a document: type code, rate as text and VAT-included flag.
 */
namespace valdaRia.Core.Domain.ViewModels;

public class HApplicableTradeTax
{
    public string TypeCode { get; set; }
    public string CalculatedRate { get; set; }
    public bool IsIncludeVat { get; set; }
}
