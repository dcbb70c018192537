/*
 * User account operations. It reads a user's info, switches a user's company and creates users. It
 * also checks whether an email or id is available, and sends welcome emails with the given
 * password.
 */
using IdentityServer.Client.Models;

namespace valdaRia.Core.Domain.Interfaces;

public interface IUserService
{
    Task<UserInfoViewModel> GetUserInfoById(string userId);
    Task<bool> SwitchCompany(string userId, string companyCode);
    Task<ResponseMessage> CreateUser(CreateUser userData);
    Task<UserViewModel> IsEmailAvailable(string email);
    Task<bool> IsIdAvailable(string userId);
    Task<ResponseMessage> CheckEmailAvilability(string email);
    Task<bool> SendWelcomeEmail(string email, string password, string userId = null, bool fromButton = false);
}
