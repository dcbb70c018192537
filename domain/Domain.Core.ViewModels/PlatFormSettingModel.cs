namespace valdaRia.Domain.Core.ViewModels;

// What the platform needs to call this company's Open API: its system user.
public class PlatFormSettingModel
{
    public string UserId { get; set; }
    public int OrganizationIdAttendanceSummary { get; set; }
}
