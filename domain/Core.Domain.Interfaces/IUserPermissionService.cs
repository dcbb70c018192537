/*
 * Lists users filtered by a keyword and by strings of status ids and role ids.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IUserPermissionService
{
    Task<List<UsersViewModel>> GetUsers(string keyword, string statusIds, string roleIds);
}
