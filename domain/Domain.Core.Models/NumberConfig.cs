namespace valdaRia.Domain.Core.Models;

// One document code's series in a running number request; StartNumber keeps its zero padding.
public class NumberConfig
{
    public string DocumentCode { get; set; }
    public string Prefix { get; set; }
    public string StartNumber { get; set; }
    public string LastNumber { get; set; }
}
