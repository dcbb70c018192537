/*
 * Creates a user authorization from a UserAuthorizationRequest and reports success as a bool.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IUserAuthorizationService
{
    Task<bool> CreateUserAuthorizationFromSolrabexCore(valdaRia.Domain.Core.Models.UserAuthorizationRequest request);
}
