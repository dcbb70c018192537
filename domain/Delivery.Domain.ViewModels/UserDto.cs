/*
 * User profile carried by UpdateUserEvent; the handler stores DisplayName as the display name, or
 * FullName when DisplayName is null.
 */
namespace valdaRia.Delivery.Domain.ViewModels;

public class UserDto
{
    public string UserId { get; set; }
    public string CompanyCode { get; set; }
    public string FullName { get; set; }
    public string DisplayName { get; set; }
    public string PictureUrl { get; set; }
    public int AccessLevel { get; set; }
}
