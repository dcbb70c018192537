/*
 * Entity for a province with local and English names, keyed by its code.
 */
using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

public class Province
{
    // Two digits, e.g. "10".
    [Key]
    public string ProvinceCode { get; set; }
    public string ProvinceName { get; set; }
    public string ProvinceNameEn { get; set; }
}
