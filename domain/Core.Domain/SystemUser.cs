using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace valdaRia.Core.Domain;

// The signed-in user of the current scope: the id comes from the "sub" claim of
// IHttpContextAccessor.HttpContext.User, the rest from that user's row in the Users table (claims
// fill in while no row is found). With no signed-in user it is the system: no user id, no row,
// and the name "valdaRia System".
public class SystemUser : ISystemUser
{
    public const string SystemName = "valdaRia System";

    private readonly IHttpContextAccessor httpContextAccessor;
    private readonly ValdaRiaDbContext dbContext;
    private User user;
    private bool loaded;

    public SystemUser(IHttpContextAccessor httpContextAccessor, ValdaRiaDbContext dbContext)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.dbContext = dbContext;
    }

    private ClaimsPrincipal Principal => httpContextAccessor?.HttpContext?.User;

    public string UserId => FindClaim("sub", ClaimTypes.NameIdentifier);

    public string Username =>
        IsAuthenticated()
            ? Principal?.Identity?.Name ?? FindClaim("name", "preferred_username", ClaimTypes.Name) ?? UserId
            : SystemName;

    public User User
    {
        get
        {
            EnsureLoaded();
            return user;
        }
    }

    public string CompanyCode => User?.CompanyCode ?? FindClaim("company_code", "companyCode", "CompanyCode");

    public int AccessLevel =>
        User?.AccessLevel
        ?? (int.TryParse(FindClaim("access_level", "accessLevel", "AccessLevel"), out var level) ? level : 0);

    public string PictureUrl => User?.PictureUrl ?? FindClaim("picture", "picture_url");

    public bool IsAuthenticated()
    {
        return Principal?.Identity?.IsAuthenticated == true || !string.IsNullOrEmpty(UserId);
    }

    // Reads the user's row again, so a change made earlier in the scope is seen.
    public async Task LoadUser()
    {
        var userId = UserId;
        user = string.IsNullOrEmpty(userId)
            ? null
            : await dbContext.Users.AsNoTracking().FirstOrDefaultAsync(u => u.UserId == userId);
        loaded = true;
    }

    private void EnsureLoaded()
    {
        if (loaded)
        {
            return;
        }

        var userId = UserId;
        user = string.IsNullOrEmpty(userId)
            ? null
            : dbContext.Users.AsNoTracking().FirstOrDefault(u => u.UserId == userId);
        loaded = true;
    }

    private string FindClaim(params string[] types)
    {
        var principal = Principal;
        if (principal == null)
        {
            return null;
        }

        foreach (var type in types)
        {
            var value = principal.FindFirst(type)?.Value;
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return null;
    }
}
