using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Domain.Core.Models;

// Postcodes of a sub-district (a postcode covers several sub-districts).
[PrimaryKey(nameof(PostCode), nameof(SubDistrictCode))]
public class Post
{
    public string PostCode { get; set; }
    public string SubDistrictCode { get; set; }

    [ForeignKey(nameof(SubDistrictCode))]
    public SubDistrict SubDistrict { get; set; }
}
