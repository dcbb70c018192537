// Stand-in for the IdentityServer admin client library: users, clients and secrets kept in memory.
namespace IdentityServer.Client.Models;

public class RegisterUserViewModel
{
    public RegisterUserViewModel()
    {
    }

    public RegisterUserViewModel(string email, string userName, string password, string confirmPassword, string phoneNumber, string displayName)
    {
        Email = email;
        UserName = userName;
        Password = password;
        ConfirmPassword = confirmPassword;
        PhoneNumber = phoneNumber;
        DisplayName = displayName;
    }

    public string Email { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string ConfirmPassword { get; set; }

    public string PhoneNumber { get; set; }

    public string DisplayName { get; set; }
}
