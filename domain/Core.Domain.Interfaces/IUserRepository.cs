namespace valdaRia.Core.Domain.Interfaces;

public interface IUserRepository : IRepository<User>
{
    Task<User> GetUserByIdAsync(string userId);
    Task<List<User>> GetUserByIdsAsync(List<string> userIds);
    // The user, with the company data a system user needs.
    Task<User> GetSystemUserByIdAsync(string userId);
}
