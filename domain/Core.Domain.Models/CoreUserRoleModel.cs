namespace valdaRia.Core.Domain.Models;

// A role of an HR user in one application (RoleType 101 in application 104 = valdaRia admin).
public class CoreUserRoleModel
{
    public int RoleType { get; set; }
    public int ApplicationId { get; set; }
    public string RoleName { get; set; }
}
