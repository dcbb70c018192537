using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// Document number series of a company profile per document code. EndNumber is the last number
// used (StartNumber - 1 when none is used yet); numbers are zero-padded to SuffixSize digits.
public class RunningNumberSetting
{
    [Key]
    public int Id { get; set; }
    public string CompanyCode { get; set; }
    public string DocumentCode { get; set; }
    public int RunningType { get; set; }
    public string Prefix { get; set; }
    public int StartNumber { get; set; }
    public int EndNumber { get; set; }
    public int SuffixSize { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public string CreatedByUser { get; set; }
    public DateTime? DateUpdated { get; set; }
    public string UpdatedByUser { get; set; }
}
