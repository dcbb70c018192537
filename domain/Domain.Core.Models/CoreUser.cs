/*
 * Bundles the core user info, its Company and the ValdaRiaUser record.
 */
namespace valdaRia.Domain.Core.Models;

public class CoreUser
{
    public CoreUserInfoModel CoreUserInfo { get; set; }
    public Company Company { get; set; }
    public User ValdaRiaUser { get; set; }
}
