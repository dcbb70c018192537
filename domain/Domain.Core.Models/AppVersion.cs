using System.ComponentModel.DataAnnotations;

namespace valdaRia.Domain.Core.Models;

// The application version row (named AppVersion, not Version, to avoid System.Version).
public class AppVersion
{
    [Key]
    public int VersionId { get; set; }
    public string VersionNumber { get; set; }
    public DateTime? DateModified { get; set; }
}
