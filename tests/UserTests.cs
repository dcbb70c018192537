using System.Security.Claims;
using IdentityServer.Client;
using IdentityServer.Client.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using valdaRia.Core.Application.Services;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

public class UserTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// One tenant for the class; C1 and C2 are seeded with it, so G7 sees users of both companies
    /// while C3 and C4 get tenants of their own.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    [Fact]
    public async Task G1_signed_in_users_profile_comes_from_the_hr_api_is_cached_and_stored()
    {
        await SeedBase();
        // The profile is keyed by the bearer token that SignIn puts in the Authorization header.
        // Its RefClientId 501 is the one seeded for C1, which is why C1 and "Company One" are
        // expected.
        StandInServer.State.HrProfiles.SetProfile("tok-g1", new CoreUserInfoModel
        {
            UserId = "g1-user", FullName = "Gee One", DisplayName = "G1", EmailAddress = "g1@x.test", DefaultLanguage = "th-TH",
            IsActive = true, RefClientId = 501, UserRoles = { new CoreUserRoleModel { RoleType = 101, ApplicationId = 104 } },
        });
        await using var scope = fixture.Scope();
        // Services resolved from this scope read the signed-in user through the accessor, so
        // SignIn must come before the calls under test.
        SignIn(scope, "g1-user", "g1-name", "tok-g1");
        var service = scope.ServiceProvider.GetRequiredService<ICoreUserService>();

        var info = await service.GetCoreUserInfo();
        // Company code and name come from the company whose RefClientId matches the profile. The
        // test expects level 99 for the profile's role, and "th-TH" to resolve to language id 3.
        Assert.Equal(("g1-user", "Gee One", "C1", "Company One", 99, 3L, "th-TH"),
            (info.UserId, info.FullName, info.CompanyCode, info.CompanyName, info.AccessLevel, info.LanguageId, info.LanguageCode));
        // The UpdateUserEvent it published stores the user.
        await WaitUntil(async () => { await using var s = fixture.Scope(); return await Db(s).Users.AnyAsync(u => u.UserId == "g1-user" && u.AccessLevel == 99); });

        // With the HR profile gone, the expected values can only come from what the earlier lookup
        // cached.
        StandInServer.State.HrProfiles.RemoveProfile("tok-g1");
        var system = await service.GetCoreSystemUser();   // cached profile
        Assert.Equal(("C1", 99, 3L), (system.CompanyCode, system.AccessLevel, system.LanguageId));

        // No HR profile for this token: the user of the "sub" claim.
        SignIn(scope, "u-c1-admin", "someone-else", "tok-unknown");
        // For an unknown token, the info call yields null, while the system-user call falls back
        // to the stored row of the "sub" claim, with its company navigation loaded.
        Assert.Null(await service.GetCoreUserInfo());
        var fallback = await service.GetCoreSystemUser();
        Assert.Equal(("u-c1-admin", "Company One"), (fallback.UserId, fallback.CompanyCodeNavigation.CompanyName));
    }

    [Fact]
    public async Task G2_user_info_by_id_with_language_and_company_image()
    {
        await SeedBase();
        await using var scope = fixture.Scope();
        // The image file is named from the generated id of C1's "00000" branch profile plus the
        // company code, for example "{id}-C1.png".
        var profileId = (await Db(scope).CompanyProfiles.SingleAsync(p => p.CompanyCode == "C1" && p.BranchNo == "00000")).CompanyProfileId;
        // The folder is relative to the current directory, which the fixture sets to the test
        // output directory.
        var folder = Path.Combine(Directory.GetCurrentDirectory(), "storage", "profile-images");
        await File.WriteAllBytesAsync(Path.Combine(folder, $"{profileId}-C1.png"), new byte[] { 1 });
        SignIn(scope, "u-c1-admin");
        var service = scope.ServiceProvider.GetRequiredService<IUserService>();

        var info = await service.GetUserInfoById("u-c1-staff");
        // u-c1-staff is seeded with LanguageId 1, which the test expects to resolve to "en-GB".
        Assert.Equal(("u-c1-staff", "C1", 1L, "en-GB"), (info.UserId, info.CompanyCode, info.LanguageId, info.LanguageCode));
        // The URL is built from the scheme and host that SignIn sets on the request, followed by
        // the CompanyProfile path and the file name.
        Assert.Equal($"https://valdaria.test/CompanyProfile/{profileId}-C1.png", info.CompanyImage);
        Assert.Null(await service.GetUserInfoById("no-such-user"));
    }

    [Fact]
    public async Task G3_switching_company_replaces_the_authorizations_one_per_product()
    {
        await SeedBase();
        await using var scope = fixture.Scope();
        SignIn(scope, "u-c1-admin");
        var service = scope.ServiceProvider.GetRequiredService<IUserService>();
        // A grant on C1's product is created first, so the switch can be seen to remove it.
        Assert.True(await scope.ServiceProvider.GetRequiredService<IUserAuthorizationRepository>().CreateUserAuthorization("u-c1-mover", "P-C1", "C1", "test"));

        Assert.True(await service.SwitchCompany("u-c1-mover", "C2"));
        // Switching to the company the user is already in still reports success, while an unknown
        // user reports failure.
        Assert.True(await service.SwitchCompany("u-c1-mover", "C2"));   // already there
        Assert.False(await service.SwitchCompany("no-such-user", "C2"));

        var db = Db(scope);
        // Clearing the tracker makes the queries return the values the service wrote, not
        // instances tracked earlier in this scope.
        db.ChangeTracker.Clear();
        Assert.Equal("C2", (await db.Users.SingleAsync(u => u.UserId == "u-c1-mover")).CompanyCode);
        var grants = await db.UserAuthorizations.Where(a => a.UserId == "u-c1-mover").OrderBy(a => a.ProductCode).ToListAsync();
        // C2 has two P-C2A rows (templates T01 and T02) plus P-C2B, yet each product code is
        // granted once, and the P-C1 grant is gone.
        Assert.Equal(new[] { "P-C2A", "P-C2B" }, grants.Select(a => a.ProductCode));
        // The creator recorded on each grant is the signed-in user's id.
        Assert.All(grants, a => Assert.Equal(("u-c1-admin", true), (a.CreatedBy, a.IsActive)));
    }

    [Fact]
    public async Task G4_creating_a_user_registers_stores_authorizes_and_mails_the_welcome()
    {
        await SeedBase();
        await using var scope = fixture.Scope();
        SignIn(scope, "u-c1-admin");
        var service = scope.ServiceProvider.GetRequiredService<IUserService>();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityServerClient>();
        // The known address is registered in the identity server beforehand, so CreateUser must
        // reuse that identity instead of registering a new one.
        await identity.CreateUser(new RegisterUserViewModel("known-g4@x.test", "known-g4@x.test", "Pass1aA@", "Pass1aA@", "081", "Known"));
        // The mail count is taken here so the mails sent by these calls can be told apart from
        // earlier ones.
        var mailsBefore = StandInServer.State.RabbitMail.Mails.Count;

        var created = await service.CreateUser(new CreateUser { Email = "new-g4@x.test", DisplayName = "New G4", CompanyCode = "C1", AccessLevel = 1, LanguageId = 1 });
        var known = await service.CreateUser(new CreateUser { Email = "known-g4@x.test", DisplayName = "Known G4", CompanyCode = "C2", AccessLevel = 99 });
        // The first call has already stored this address, so the repeat is expected to fail with
        // BadRequest and sub-code E1111.
        var again = await service.CreateUser(new CreateUser { Email = "new-g4@x.test", DisplayName = "Again", CompanyCode = "C1" });

        var newId = (await identity.GetUserDetail("new-g4@x.test")).UserId;
        var knownId = (await identity.GetUserDetail("known-g4@x.test")).UserId;
        Assert.Equal(newId, ((valdaRia.Core.Domain.ViewModels.UserInfoViewModel)created.Data).UserId);
        Assert.Equal(knownId, ((valdaRia.Core.Domain.ViewModels.UserInfoViewModel)known.Data).UserId);
        Assert.Equal(valdaRia.Domain.Core.Enums.HttpStatusCode.BadRequest, again.status.Code);
        Assert.Equal("E1111", ((ResponseMessage.ResponseError)again.Data).Errors.Single().SubCode);

        var db = Db(scope);
        db.ChangeTracker.Clear();
        // Ordering by company code gives C1 for the new user and C2 for the known one, each as
        // requested.
        Assert.Equal(new[] { "C1", "C2" }, (await db.Users.Where(u => u.UserId == newId || u.UserId == knownId).OrderBy(u => u.CompanyCode).ToListAsync()).Select(u => u.CompanyCode));
        // Unlike a company switch, creation leaves exactly one grant: P-C1 for C1 and, for C2,
        // only P-C2A although P-C2B also exists.
        Assert.Equal("P-C1", (await db.UserAuthorizations.SingleAsync(a => a.UserId == newId)).ProductCode);
        Assert.Equal("P-C2A", (await db.UserAuthorizations.SingleAsync(a => a.UserId == knownId)).ProductCode);

        // Only the new identity user gets the welcome mail, with a token issued for its password.
        var mail = StandInServer.State.RabbitMail.Mails.Skip(mailsBefore).Single();
        // The last token for that username is taken, because a later sign-in may issue more tokens
        // for it.
        var token = StandInServer.State.SignIn.Tokens.Last(t => t.Username == "new-g4@x.test");
        Assert.Equal("new-g4@x.test", mail.To.Single());
        Assert.Contains(token.AccessToken, mail.Html);
        Assert.Contains("/portal/welcome", mail.Html);

        // Sent again from the button: a new password, a new token.
        Assert.True(await service.SendWelcomeEmail(null, null, newId, fromButton: true));
        var resent = StandInServer.State.RabbitMail.Mails.Last();
        Assert.Equal("new-g4@x.test", resent.To.Single());
        Assert.Contains(StandInServer.State.SignIn.Tokens.Last().AccessToken, resent.Html);
    }

    [Fact]
    public async Task G5_email_and_id_availability()
    {
        await SeedBase();
        await using var scope = fixture.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IUserService>();
        var identity = scope.ServiceProvider.GetRequiredService<IIdentityServerService>();
        // Both addresses exist in the identity server, but only g5-stored also gets a Users row.
        await identity.CreateNewUser(new RegisterUserViewModel("g5-stored@x.test", "g5-stored@x.test", "Pass1aA@", "Pass1aA@", null, "Stored"));
        await identity.CreateNewUser(new RegisterUserViewModel("g5-free@x.test", "g5-free@x.test", "Pass1aA@", "Pass1aA@", null, "Free"));
        var storedId = (await identity.GetUserByEmail("g5-stored@x.test")).UserId;
        await Seed(NewUser(storedId, "C1", 1));

        // A malformed address yields error sub-code E1102 instead of a check result.
        Assert.Equal("E1102", ((ResponseMessage.ResponseError)(await service.CheckEmailAvilability("not-an-email")).Data).Errors.Single().SubCode);
        bool Available(ResponseMessage m) => ((EmailCheckResultModel)m.Data).IsAvailable;
        Assert.True(Available(await service.CheckEmailAvilability("nobody-g5@x.test")));
        // An identity that has no stored user still counts as available, while one with a Users
        // row does not.
        Assert.True(Available(await service.CheckEmailAvilability("g5-free@x.test")));
        Assert.False(Available(await service.CheckEmailAvilability("g5-stored@x.test")));
        // For an address known nowhere, the test expects null rather than a boolean.
        Assert.Null(await service.IsEmailAvailable("nobody-g5@x.test"));
        Assert.False(await service.IsIdAvailable(storedId));
        Assert.True(await service.IsIdAvailable("g5-no-id"));
    }

    [Fact]
    public async Task G6_core_users_authorizations_copy_the_sections_of_the_companys_products()
    {
        await SeedBase();
        // The two Dashboard grants on C4's product belong to different users, and the Audit grant
        // is on another product and must not be copied.
        await Seed(Grant("u-c4-a", "P-C4", "Dashboard"), Grant("u-c4-b", "P-C4", "Dashboard"), Grant("u-c4-a", "P-C4", "Report"), Grant("x", "P-OTHER", "Audit"));
        await using var scope = fixture.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IUserAuthorizationService>();
        var newUser = Guid.NewGuid().ToString();

        // RefClientId 504 is C4, whose grants carry the sections Dashboard (twice) and Report. The
        // new user gets each section once.
        Assert.True(await service.CreateUserAuthorizationFromSolrabexCore(new UserAuthorizationRequest { UserId = newUser, RefClientId = 504 }));
        Assert.False(await service.CreateUserAuthorizationFromSolrabexCore(new UserAuthorizationRequest { UserId = "not-a-guid", RefClientId = 504 }));
        // Refused cases: a user id that is not a GUID, a client id matching no company, and client
        // 503, which is C3.
        Assert.False(await service.CreateUserAuthorizationFromSolrabexCore(new UserAuthorizationRequest { UserId = Guid.NewGuid().ToString(), RefClientId = 999 }));
        Assert.False(await service.CreateUserAuthorizationFromSolrabexCore(new UserAuthorizationRequest { UserId = Guid.NewGuid().ToString(), RefClientId = 503 })); // no products

        var db = Db(scope);
        var grants = await db.UserAuthorizations.Where(a => a.UserId == newUser).OrderBy(a => a.SectionName).ToListAsync();
        Assert.Equal(new[] { "Dashboard", "Report" }, grants.Select(a => a.SectionName));
        // No user is signed in here, so the creator is a fixed name instead of a user id.
        Assert.All(grants, a => Assert.Equal(("P-C4", "Solrabex Core"), (a.ProductCode, a.CreatedBy)));
    }

    [Fact]
    public async Task G7_users_of_every_company_of_the_tenant_with_status_and_role_filters()
    {
        await SeedBase();
        await using var scope = fixture.Scope();
        SignIn(scope, "u-c1-admin");
        var service = scope.ServiceProvider.GetRequiredService<IUserPermissionService>();

        var all = await service.GetUsers(null, null, null);
        // Null filters return users of every company in the signed-in user's tenant. Rows from
        // other tests are removed by keeping only "u-" ids.
        Assert.Equal(new[] { "u-c1-admin", "u-c1-mover", "u-c1-staff", "u-c2-off" }, all.Select(u => u.UserId).Where(id => id.StartsWith("u-")).OrderBy(id => id));
        Assert.DoesNotContain(all, u => u.UserId == "u-c3");
        // Status "2" selects only the seeded inactive user.
        Assert.Equal(new[] { "u-c2-off" }, (await service.GetUsers(null, "2", null)).Select(u => u.UserId));
        // Status "4" with level "99" leaves only the active admin, whose role name and status id
        // the test checks.
        var admins = (await service.GetUsers(null, "4", "99")).Where(u => u.UserId.StartsWith("u-")).ToList();
        Assert.Equal(("u-c1-admin", "Admin", 4), (admins.Single().UserId, admins.Single().RoleName, admins.Single().StatusId));
        Assert.All(await service.GetUsers(null, null, "1"), u => Assert.Equal("Staff", u.RoleName));
    }

    [Fact]
    public async Task G8_identity_server_open_api_clients_secrets_and_users()
    {
        await using var scope = fixture.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IIdentityServerService>();

        // The client id prefixes "valdaRia-" to the user id, and the client name prefixes it to
        // the company code.
        var client = await service.CreateOpenApiClientAsync("C1", "g8-user");
        Assert.Equal(("valdaRia-g8-user", "valdaRia-C1"), (client.ClientId, client.ClientName));
        await service.AddOpenApiClientSecretAsync("g8-user", "secret-1");
        await service.AddOpenApiClientSecretAsync("g8-user", "secret-2");
        // A secret for a user without a client is dropped without an exception, and reads for that
        // user return empty or null.
        await service.AddOpenApiClientSecretAsync("g8-no-client", "dropped");
        Assert.Equal(new[] { "secret-1", "secret-2" }, (await service.GetOpenApiClientSecrets("g8-user")).Select(s => s.Value));
        Assert.Empty(await service.GetOpenApiClientSecrets("g8-no-client"));
        Assert.Equal("valdaRia-g8-user", (await service.GetOpenApiClient("g8-user")).ClientId);
        Assert.Null(await service.GetOpenApiClient("g8-no-client"));

        var created = await service.CreateNewUser(new RegisterUserViewModel("g8@x.test", "g8@x.test", "Pass1aA@", "Pass1aA@", "089", "Gee Eight"));
        Assert.Equal(("g8@x.test", "Gee Eight"), (created.Email, created.DisplayName));
        // The lookup ignores case: the upper-cased address finds the user created in lower case.
        Assert.Equal(created.UserId, (await service.GetUserByEmail("G8@X.TEST")).UserId);
        Assert.Null(await service.GetUserByEmail("nobody-g8@x.test"));
    }

    [Fact]
    public async Task G9_the_current_user_comes_from_the_sub_claim_and_the_users_row()
    {
        await SeedBase();
        await using (var scope = fixture.Scope())
        {
            SignIn(scope, "u-c1-admin", "admin-name");
            var user = scope.ServiceProvider.GetRequiredService<ISystemUser>();
            Assert.True(user.IsAuthenticated());
            // The id and name come from the claims, while the company, level and picture url come
            // from the seeded Users row.
            Assert.Equal(("u-c1-admin", "admin-name", "C1", 99, "http://pic/u-c1-admin"), (user.UserId, user.Username, user.CompanyCode, user.AccessLevel, user.PictureUrl));

            // ExecuteUpdateAsync writes straight to the database, bypassing the user object
            // already loaded in this scope.
            await Db(scope).Users.Where(u => u.UserId == "u-c1-admin").ExecuteUpdateAsync(s => s.SetProperty(u => u.CompanyCode, "C2"));
            Assert.Equal("C1", user.CompanyCode);   // read once per scope ...
            await user.LoadUser();
            Assert.Equal("C2", user.User.CompanyCode);   // ... until loaded again
            // The seeded company is restored because later tests in the shared database rely on
            // u-c1-admin being in C1.
            await Db(scope).Users.Where(u => u.UserId == "u-c1-admin").ExecuteUpdateAsync(s => s.SetProperty(u => u.CompanyCode, "C1"));
        }

        await using (var scope = fixture.Scope())
        {
            // With no HttpContext, the expected identity is the system one: no id and no row, a
            // fixed name and level 0.
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = null;
            var system = scope.ServiceProvider.GetRequiredService<ISystemUser>();
            Assert.False(system.IsAuthenticated());
            Assert.Null(system.UserId);
            Assert.Null(system.User);
            Assert.Equal(("valdaRia System", 0), (system.Username, system.AccessLevel));
        }

        await using (var scope = fixture.Scope())
        {
            // A "sub" without a Users row leaves User null and takes the company from the
            // "company_code" claim.
            SignIn(scope, "not-in-users", claims: new[] { new Claim("company_code", "C9") });
            var claimsOnly = scope.ServiceProvider.GetRequiredService<ISystemUser>();
            Assert.Equal(("not-in-users", "C9"), (claimsOnly.UserId, claimsOnly.CompanyCode));
            Assert.Null(claimsOnly.User);
        }
    }

    [Fact]
    public async Task Known_users_keep_their_stored_company_and_level_over_the_hr_profile()
    {
        await SeedBase();
        // The stored rows deliberately disagree with the HR profiles below: g-staff has level 5 in
        // C1, and g-super has level 100 in C2.
        await Seed(NewUser("g-staff", "C1", 5), NewUser("g-super", "C2", 100));
        var adminRole = new CoreUserRoleModel { RoleType = 101, ApplicationId = 104 };
        // This profile points at client 502 (C2) and carries the same role as in G1, yet the
        // stored company C1 is expected to win.
        StandInServer.State.HrProfiles.SetProfile("tok-staff", new CoreUserInfoModel { UserId = "g-staff", RefClientId = 502, UserRoles = { adminRole } });
        StandInServer.State.HrProfiles.SetProfile("tok-super", new CoreUserInfoModel { UserId = "g-super", RefClientId = 501, DefaultLanguage = "en-GB" });
        // Client 999 matches no seeded company.
        StandInServer.State.HrProfiles.SetProfile("tok-nocompany", new CoreUserInfoModel { UserId = "g-new", RefClientId = 999, UserRoles = { adminRole } });
        await using var scope = fixture.Scope();
        var service = scope.ServiceProvider.GetRequiredService<ICoreUserService>();

        // One service instance is reused after each SignIn, so each call must read the accessor's
        // current context.
        SignIn(scope, "g-staff", "g-staff-name", "tok-staff");
        var staff = await service.GetCoreUserInfo();
        Assert.Equal(("C1", 1, 1L), (staff.CompanyCode, staff.AccessLevel, staff.LanguageId));   // stored level 5 is a plain user
        SignIn(scope, "g-super", "g-super-name", "tok-super");
        var super = await service.GetCoreSystemUser();
        Assert.Equal(("C2", 100), (super.CompanyCode, super.AccessLevel));
        SignIn(scope, "g-new", "g-new-name", "tok-nocompany");
        Assert.Null(await service.GetCoreUserInfo());   // no company with that HR client
    }

    // ---- helpers ----

    private static ValdaRiaDbContext Db(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();

    /// <summary>
    /// Builds a principal whose identity has an authentication type, which makes it authenticated,
    /// with "sub", an optional name and any extra claims. It also sets the scheme and host used in
    /// built URLs and an optional bearer header for HR lookups.
    /// </summary>
    private static void SignIn(AsyncServiceScope scope, string userId, string name = null, string bearer = null, params Claim[] claims)
    {
        var identityClaims = new List<Claim> { new("sub", userId) };
        if (name != null) identityClaims.Add(new Claim(ClaimTypes.Name, name));
        identityClaims.AddRange(claims);
        var context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(identityClaims, "test")) };
        context.Request.Scheme = "https";
        context.Request.Host = new HostString("valdaria.test");
        if (bearer != null) context.Request.Headers.Authorization = "Bearer " + bearer;
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
    }

    /// <summary>
    /// Uses its own scope and context, so seeded entities are not tracked by the test's context,
    /// and saves everything in one call.
    /// </summary>
    private async Task Seed(params object[] entities)
    {
        await using var scope = fixture.Scope();
        var db = Db(scope);
        db.AddRange(entities);
        await db.SaveChangesAsync();
    }

    // Three companies: C1 and C2 share a tenant, C3 does not; C1 has one product, C2 two, C3 none.
    private async Task SeedBase()
    {
        // The fixture keeps one database per class, so the base rows are written once and later
        // tests reuse them. The check's scope is disposed before seeding.
        await using (var scope = fixture.Scope())
        {
            if (await Db(scope).Companies.AnyAsync(c => c.CompanyCode == "C1")) return;
        }

        // P-C2A is added twice with different template numbers, u-c2-off is inactive, and C3 and
        // C4 each get a tenant of their own.
        await Seed(
            Company("C1", "Company One", Tenant, 501), Company("C2", "Company Two", Tenant, 502), Company("C3", "Company Three", Guid.NewGuid(), 503),
            Company("C4", "Company Four", Guid.NewGuid(), 504), Product("P-C4", "C4"), Product("P-C1", "C1"), Product("P-C2A", "C2"), Product("P-C2B", "C2"), new Product { ProductCode = "P-C2A", TemplateNo = "T02", CompanyCode = "C2", IsActive = true },
            new CompanyProfile { CompanyCode = "C1", BranchNo = "00000", TenantId = Tenant, IsActive = true },
            NewUser("u-c1-admin", "C1", 99), NewUser("u-c1-staff", "C1", 1), NewUser("u-c1-mover", "C1", 1), NewUser("u-c2-off", "C2", 1, false), NewUser("u-c3", "C3", 99));
    }

    /// <summary>
    /// GuId holds the tenant, and RefClientId is the HR client id that the profile lookups match.
    /// </summary>
    private static Company Company(string code, string name, Guid tenant, int refClientId) =>
        new() { CompanyCode = code, CompanyName = name, GuId = tenant, RefClientId = refClientId, IsActive = true, DayOfKeepFile = 30 };

    private static Product Product(string code, string company) => new() { ProductCode = code, TemplateNo = "T01", CompanyCode = company, IsActive = true };

    /// <summary>
    /// The picture url pattern and LanguageId 1 are the values G9 and G2 expect.
    /// </summary>
    private static User NewUser(string id, string company, int accessLevel, bool active = true) =>
        new() { UserId = id, CompanyCode = company, DisplayName = id, AccessLevel = accessLevel, IsActive = active, LanguageId = 1, PictureUrl = "http://pic/" + id, DateCreated = DateTime.Now, CreatedBy = "test" };

    private static UserAuthorization Grant(string user, string product, string section) =>
        new() { UserId = user, ProductCode = product, SectionName = section, IsActive = true, DateCreated = DateTime.Now, CreatedBy = "test" };

    /// <summary>
    /// Polls every 200 ms and returns as soon as the condition holds. Once 15 s have passed, the
    /// next false result fails the assertion.
    /// </summary>
    private static async Task WaitUntil(Func<Task<bool>> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < until, "The effect did not appear within 15 s.");
            await Task.Delay(200);
        }
    }
}
