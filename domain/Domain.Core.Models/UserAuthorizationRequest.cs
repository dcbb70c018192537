/*
 * Request that pairs a user id with a referenced client id.
 */
namespace valdaRia.Domain.Core.Models;

public class UserAuthorizationRequest
{
    public string UserId { get; set; }
    public int RefClientId { get; set; }
}
