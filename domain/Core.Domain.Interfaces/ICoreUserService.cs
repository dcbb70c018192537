/*
 * Contract that returns the core user's info and the core system User.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface ICoreUserService
{
    Task<UserInfoViewModel> GetCoreUserInfo();
    Task<User> GetCoreSystemUser();
}
