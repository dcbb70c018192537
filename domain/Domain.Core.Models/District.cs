/*
 * A district row linked to its Province through ProvinceCode, with Thai and English names.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class District
{
    // Four digits, e.g. "1001"; starts with the province code.
    [Key]
    public string DistrictCode { get; set; }
    public string DistrictName { get; set; }
    public string DistrictNameEn { get; set; }
    public string ProvinceCode { get; set; }

    /// <summary>
    /// ForeignKey makes ProvinceCode the key of the Province navigation.
    /// </summary>
    [ForeignKey(nameof(ProvinceCode))]
    public Province Province { get; set; }
}
