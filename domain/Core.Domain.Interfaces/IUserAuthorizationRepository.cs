namespace valdaRia.Core.Domain.Interfaces;

public interface IUserAuthorizationRepository : IRepository<UserAuthorization>
{
    Task<List<UserAuthorization>> GetByUserId(string userId);
    Task<List<UserAuthorization>> GetByProductCode(List<string> productCodes);
    // Adds and saves one authorization row; true when it was written.
    Task<bool> CreateUserAuthorization(string userId, string productCode, string companyCode, string createdBy);
}
