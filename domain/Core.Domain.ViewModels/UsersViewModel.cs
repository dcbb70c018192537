namespace valdaRia.Core.Domain.ViewModels;

// One user of the permission screen. StatusId 4 = active, 2 = inactive; AccessLevel 99 = Admin.
public class UsersViewModel
{
    public string UserId { get; set; }
    public string EmployeeCode { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string EmailAddress { get; set; }
    public int AccessLevel { get; set; }
    public string RoleName { get; set; }
    public bool IsActive { get; set; }
    public int StatusId { get; set; }
    public string StatusName { get; set; }
}
