/*
 * Entity for a sub-district with local and English names, linked to its District through
 * DistrictCode. Post rows refer to it by SubDistrictCode.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace valdaRia.Domain.Core.Models;

public class SubDistrict
{
    // Six digits, e.g. "100101"; starts with the district code.
    [Key]
    public string SubDistrictCode { get; set; }
    public string SubDistrictName { get; set; }
    public string SubDistrictNameEn { get; set; }
    public string DistrictCode { get; set; }

    [ForeignKey(nameof(DistrictCode))]
    public District District { get; set; }
}
