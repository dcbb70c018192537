namespace valdaRia.Core.Domain.Models.Etax;

// Values of User.AccessLevel.
public enum AccessLevel
{
    User = 1,
    Admin = 99,
    SuperAdmin = 100
}
