/*
 * IsActive, RefClientId and DayOfEmailReDelivery are nullable, so a missing value stays distinct
 * from false or zero.
 */
namespace valdaRia.Core.Domain.Models;

// The user profile returned by the HR (Gofive Core) "Profile" endpoint.
public class CoreUserInfoModel
{
    public string UserId { get; set; }
    public string CabinetUserId { get; set; }
    public string Username { get; set; }
    public string Firstname { get; set; }
    public string Lastname { get; set; }
    public string FullName { get; set; }
    public string DisplayName { get; set; }
    public string EmailAddress { get; set; }
    public string PictureURL { get; set; }
    public string DefaultLanguage { get; set; }
    public bool? IsActive { get; set; }
    public int? RefClientId { get; set; }
    public string CompanyName { get; set; }
    public int? DayOfEmailReDelivery { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can iterate UserRoles without a null check unless null
    /// is assigned to it.
    /// </summary>
    public List<CoreUserRoleModel> UserRoles { get; set; } = new List<CoreUserRoleModel>();
}
