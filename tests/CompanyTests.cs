/*
 * Integration tests for company profiles, companies (v1 and v2 services), trader registrations and
 * RD pushes, run against the shared ValdaRiaFixture. Each test opens a scope with UserScope, whose
 * user "u-" + tenant code matches the user SeedTenant writes, so the profile services answer for
 * that tenant. SeedTenant adds the company, three profiles, a product per profile and the user
 * through that scope's context. Tests then call a service and check its return value against the
 * database, files under the storage root, mails, and static state objects that record
 * certificates, subscriptions, tasks and gateway posts. Each test uses its own tenant code so rows
 * don't collide in the shared database.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.JsonPatch;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.OpenApi;
using valdaRia.Delivery.Domain.Models.DocSign;
using valdaRia.Domain.Core.Dtos;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.Billing;
using valdaRia.Stubs.Services.Delivery;
using valdaRia.Stubs.Services.StandIn;
using Xunit;
using StatusCode = valdaRia.Domain.Core.Enums.HttpStatusCode;

namespace valdaRia.Tests;

/// <summary>
/// One fixture instance serves every test of the class, so the database and the static states carry
/// over between tests.
/// </summary>
public class CompanyTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    // Tenant "T01": profiles T010001 (tax id A, head office), T010002 (A, branch 00001), T010003 (B,
    // head office), a product each, and the user "u-T01".
    private static async Task<Company> SeedTenant(ValdaRiaDbContext db, string code, int? refClientId = null)
    {
        // The company's own tax id is TaxA, which its first two profiles share; branch and child
        // lookups depend on that split.
        var company = new Company { CompanyCode = code, CompanyName = "Company " + code, CompanySymbol = code, TaxId = TaxA(code), GuId = Guid.NewGuid(),
            RefClientId = refClientId, CustomerCode = "CUS-" + code, EmailAlert = code + "@example.com", IsActive = true, JobType = true, DateCreated = DateTime.Now };
        db.Companies.Add(company);
        // Profiles for i = 0, 1, 2 get codes code+"0001" to code+"0003" (T010001 for "T01"); only
        // i = 2 gets TaxB, and only i = 1 gets branch "00001".
        for (var i = 0; i < 3; i++)
        {
            var profileCode = $"{code}{i + 1:0000}";
            db.CompanyProfiles.Add(new CompanyProfile { CompanyCode = profileCode, TenantId = company.GuId, CompanyName = "Profile " + profileCode,
                TaxId = i < 2 ? TaxA(code) : TaxB(code), BranchNo = i == 1 ? "00001" : "00000", Address1 = "1 Road", IsActive = true, DateCreated = DateTime.Now });
            // Each product's code equals its profile code, and TemplateNo runs 0001 to 0003.
            db.Products.Add(new Product { ProductCode = profileCode, TemplateNo = $"{i + 1:0000}", CompanyCode = code, CompanyProfileCode = profileCode,
                ProductName = "Product " + profileCode, IsActive = true, DateCreated = DateTime.Now });
        }
        // UserScope signs in as this user through the "sub" claim.
        db.Users.Add(new User { UserId = "u-" + code, CompanyCode = code, DisplayName = "User " + code, IsActive = true, DateCreated = DateTime.Now });
        // One save for all rows; the context keeps tracking them for the rest of the test.
        await db.SaveChangesAsync();
        return company;
    }

    /// <summary>
    /// The digits after the first letter, times 10, are added to a 13-digit base: "T01" gives
    /// 1000000000010, and TaxB gives 1000000000011. The factor of 10 keeps one code's TaxB from
    /// equalling another code's TaxA.
    /// </summary>
    private static string TaxA(string code) => (1000000000000L + int.Parse(code[1..]) * 10).ToString();
    private static string TaxB(string code) => (1000000000001L + int.Parse(code[1..]) * 10).ToString();

    /// <summary>
    /// Only a user is set, with no bearer token; the caller disposes the returned scope.
    /// </summary>
    private AsyncServiceScope UserScope(string code)
    {
        var scope = fixture.Scope();
        Get<IHttpContextAccessor>(scope).HttpContext = new DefaultHttpContext { User = new(new ClaimsIdentity([new Claim("sub", "u-" + code)], "test")) };
        return scope;
    }

    private static T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();
    /// <summary>
    /// Within one scope the same DbContext instance comes back each time, so entities tracked
    /// through one Db(scope) call are seen by the next and by services of that scope; D5 and D9
    /// clear its tracker to read saved values.
    /// </summary>
    private static ValdaRiaDbContext Db(AsyncServiceScope scope) => Get<ValdaRiaDbContext>(scope);

    /// <summary>
    /// The label is what profile lookups report as the certificate Serial.
    /// </summary>
    private static Certificate Cert(string label) => new() { CertificateLabel = label, DateValidFrom = new(2025, 1, 1), DateExpired = new(2027, 1, 1) };

    /// <summary>
    /// Seven bytes under the form field "ImageFile"; the name gives the file name and extension.
    /// </summary>
    private static IFormFile Logo(string name) => new FormFile(new MemoryStream(new byte[] { 137, 80, 78, 71, 1, 2, 3 }), 0, 7, "ImageFile", name);

    [Fact]
    public async Task D1_list_the_tenants_profiles_with_product_and_logo_url()
    {
        await using var scope = UserScope("T01");
        var company = await SeedTenant(Db(scope), "T01");
        // Only the first profile gets a LogoFileName.
        var first = await Db(scope).CompanyProfiles.SingleAsync(p => p.CompanyCode == "T010001");
        first.LogoFileName = "logo.png";
        await Db(scope).SaveChangesAsync();
        var storage = await Get<IStorageProviderFactory>(scope).CreateCloudFlareStorageProviderAsync(company, first.TaxId);
        // Writes the file that LogoFileName names, under the ConsumerLogo prefix and the profile's
        // tax id.
        await storage.WriteAsync("T01", StorageR2PreFix.ConsumerLogo, $"{first.TaxId}/logo/logo.png", new byte[] { 1, 2, 3 });
        var service = Get<ICompanyProfileService>(scope);

        // Returns the signed-in user's tenant profiles by profile code, each with its product
        // name.
        var all = await service.GetAllCompanyProfile();

        Assert.Equal(["T010001", "T010002", "T010003"], all.Select(p => p.CompanyCode));
        Assert.Equal("Product T010002", all[1].ProductName);
        // The avatar URL is built from the profile id and code plus the logo's extension; the
        // third profile has no logo and gets null.
        Assert.EndsWith($"/CompanyProfile/{first.CompanyProfileId}-T010001.png", all[0].ImageAvatar);
        Assert.Null(all[2].ImageAvatar);

        // With includeParent false only T010003 comes back, the one profile whose tax id differs
        // from the company's.
        Assert.Equal(["T010003"], (await service.GetAllChildProfiles(includeParent: false)).Select(p => p.CompanyCode));
        // A profile's branches are the profiles sharing its tax id, here the head office and
        // branch 00001.
        Assert.Equal(["T010001", "T010002"], (await service.GetAllBranchProfilesById(first.CompanyProfileId)).Select(p => p.CompanyCode));
        // An unknown id gives an empty list.
        Assert.Empty(await service.GetAllBranchProfilesById(-1));
    }

    [Fact]
    public async Task D2_one_profile_by_id_guid_tax_id_and_company_with_its_certificate()
    {
        await using var scope = UserScope("T02");
        var company = await SeedTenant(Db(scope), "T02");
        // ToneState holds a certificate per code: one for profile T020001, one for customer code
        // CUS-T02 (the company's CustomerCode) and one for SC03369.
        ToneState.Instance.SetCompanyCertificate("T020001", Cert("SER-1"));
        ToneState.Instance.SetCustomerCertificate("CUS-T02", Cert("SER-CUS"));
        ToneState.Instance.SetCompanyCertificate("SC03369", Cert("SER-VALDARIA"));
        // The SC03369 company row supplies the name shown for approved Advanced certificates; it
        // is added only when missing, because the database is shared across tests.
        if (!await Db(scope).Companies.AnyAsync(c => c.CompanyCode == "SC03369"))
            Db(scope).Companies.Add(new Company { CompanyCode = "SC03369", CompanyName = "valdaRia Co", GuId = Guid.NewGuid(), IsActive = true, DateCreated = DateTime.Now });
        // T020002 and T020003 become Advanced, with approval Pending and Approved respectively.
        foreach (var p in await Db(scope).CompanyProfiles.Where(p => p.CompanyCode == "T020002" || p.CompanyCode == "T020003").ToListAsync())
            (p.CertType, p.IsValdaRiaCertApproved) = (CertType.Advanced, p.CompanyCode == "T020003" ? CertApprove.Approved : CertApprove.Pending);
        await Db(scope).SaveChangesAsync();
        var ids = await Db(scope).CompanyProfiles.Where(p => p.TenantId == company.GuId).OrderBy(p => p.CompanyCode).Select(p => p.CompanyProfileId).ToListAsync();
        var service = Get<ICompanyProfileService>(scope);

        var byId = await service.GetProfileById(ids[0]);
        // With no cert type set, the profile's own certificate is used, named after the profile.
        Assert.Equal(("SER-1", "Profile T020001", "Product T020001"), (byId.CertificateSummary.Serial, byId.CertificateSummary.CompanyName, byId.ProductName));
        var pending = (await service.GetProfileById(ids[1])).CertificateSummary;
        // Advanced but pending: the customer-code certificate is used, with an empty issuer.
        Assert.Equal(("SER-CUS", ""), (pending.Serial, pending.IssueBy));
        var advanced = (await service.GetProfileById(ids[2])).CertificateSummary;
        // Advanced and approved: the SC03369 certificate is used, named after that company's row,
        // with a fixed issuer.
        Assert.Equal(("SER-VALDARIA", "valdaRia Co", "TKS CA"), (advanced.Serial, advanced.CompanyName, advanced.IssueBy));
        // An unknown id gives null.
        Assert.Null(await service.GetProfileById(-5));

        Assert.Equal("T020001", (await service.GetCompanyProfileByGuId(company.GuId)).CompanyCode);
        // The 13-digit tax id plus the 5-digit branch picks the branch profile.
        Assert.Equal("T020002", (await service.GetCompanyProfileByTaxIdAsync(TaxA("T02") + "00001")).CompanyCode);
        Assert.Null(await service.GetCompanyProfileByTaxIdAsync("9999999999999"));
        // Looks a profile up by tenant GuId and profile code.
        Assert.Equal("Profile T020002", (await service.GetCompanyProfileAsync(company.GuId, "T020002")).CompanyName);
    }

    [Fact]
    public async Task D3_profile_from_a_line_liff_id()
    {
        await using var scope = UserScope("T03");
        await SeedTenant(Db(scope), "T03", refClientId: 303);
        // The integration ties "liff-303" to client 303, which company T03 carries as RefClientId;
        // the service answers with that company's first profile.
        StandInServer.State.GofiveCore.AddLineIntegration("liff-303", new LineIntegrationSetting { PlatformId = "400033", ModuleId = "18001", RefClientId = 303 });
        var service = Get<ICompanyProfileService>(scope);

        Assert.Equal("T030001", (await service.GetCompanyProfileByLineLiff("liff-303")).CompanyCode);
        // An unknown liff id gives null.
        Assert.Null(await service.GetCompanyProfileByLineLiff("liff-unknown"));
    }

    [Fact]
    public async Task D4_create_a_profile_with_company_product_token_and_logo()
    {
        await using var scope = UserScope("T04");
        var tenant = await SeedTenant(Db(scope), "T04");
        var service = Get<ICompanyProfileService>(scope);

        // Adds a profile with a new tax id, a product and a logo to the signed-in user's tenant.
        var id = await service.AddProfile(new CompanyProfileViewModel
        {
            CompanyName = "New Seller", TaxId = "5550000000004", BranchCode = "00000", Address = "9 Road",
            ProductName = "Seller product", IsSendSms = true, ImageFile = Logo("seller.png"),
        });

        var db = Db(scope);
        var profile = await db.CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyProfileId == id);
        // The new code continues the tenant's sequence after the three seeded profiles.
        Assert.Equal(("T040004", tenant.GuId, "seller.png"), (profile.CompanyCode, profile.TenantId.Value, profile.LogoFileName));
        // A new tax id also creates a company row for it, with a code starting "GO".
        Assert.True(await db.Companies.AnyAsync(c => c.TaxId == "5550000000004" && c.CompanyCode.StartsWith("GO")));
        var product = await db.Products.SingleAsync(p => p.CompanyProfileCode == "T040004");
        Assert.Equal("Seller product", product.ProductName);
        // An active template token links the tenant, the new product and its template.
        Assert.True(await db.TemplateTokens.AnyAsync(t => t.CompanyCode == "T04" && t.ProductCode == "T040004" && t.TemplateNo == product.TemplateNo && t.IsActive));
        // The logo lands under ConsumerLogo/<tax id>/logo in the storage root.
        Assert.True(File.Exists(Path.Combine(fixture.Configuration["StorageSettings:RootPath"], "ConsumerLogo", "5550000000004", "logo", "seller.png")));

        // A tax id that already has a profile reuses its company: no new company row.
        var companies = await db.Companies.CountAsync();
        // The same tax id again, this time as branch 00001.
        Assert.True(await service.AddProfile(new CompanyProfileViewModel { CompanyName = "Branch", TaxId = "5550000000004", BranchCode = "00001" }) > 0);
        Assert.Equal(companies, await db.Companies.CountAsync());
    }

    [Fact]
    public async Task D5_update_a_profile_its_product_and_the_reply_to()
    {
        await using var scope = UserScope("T05");
        await SeedTenant(Db(scope), "T05");
        var db = Db(scope);
        // Gives T050002 a reply email and the custom-template flag before it is updated.
        var entity = await db.CompanyProfiles.SingleAsync(p => p.CompanyCode == "T050002");
        (entity.ReplyEmail, entity.IsUseCustomTemplate) = ("reply@t05.example.com", true);
        await db.SaveChangesAsync();
        var service = Get<ICompanyProfileService>(scope);

        // Changes name, address, product name and logo; the reply email is not part of the view
        // model.
        var id = await service.UpdateProfile(new CompanyProfileViewModel
        {
            CompanyProfileId = entity.CompanyProfileId, CompanyName = "Renamed", TaxId = entity.TaxId, BranchCode = "00001",
            Address = "2 Road", ProductName = "Renamed product", ImageFile = Logo("new.jpg"),
        });

        Assert.Equal(entity.CompanyProfileId, id);
        // Clears tracked entities so the next read comes from the database rather than from the
        // instance loaded above.
        db.ChangeTracker.Clear();
        var saved = await db.CompanyProfiles.SingleAsync(p => p.CompanyProfileId == id);
        Assert.Equal(("Renamed", "2 Road", "new.jpg"), (saved.CompanyName, saved.Address1, saved.LogoFileName));
        Assert.Equal("Renamed product", (await db.Products.SingleAsync(p => p.ProductCode == "T050002")).ProductName);
        // The profile's stored reply email is pushed to ToneState under the company's customer
        // code.
        Assert.Equal("reply@t05.example.com", ToneState.Instance.GetReplyTo("CUS-T05"));
        // Exactly one file named "<id>-T050002.*" sits in storage/profile-images under the app's
        // base directory.
        Assert.Single(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "storage", "profile-images"), $"{id}-T050002.*"));

        // A profile without a product record is still updated.
        db.Products.Remove(await db.Products.SingleAsync(p => p.ProductCode == "T050003"));
        await db.SaveChangesAsync();
        var third = await db.CompanyProfiles.SingleAsync(p => p.CompanyCode == "T050003");
        // Updating a profile whose product row was removed still returns the profile's id.
        Assert.Equal(third.CompanyProfileId, await service.UpdateProfile(new CompanyProfileViewModel { CompanyProfileId = third.CompanyProfileId, CompanyName = "Third", TaxId = third.TaxId, ProductName = "P3", IsSendSms = true }));
    }

    [Fact]
    public async Task D6_patch_a_profile_and_an_advanced_cert_type_makes_the_venio_task_and_the_mail()
    {
        await using var scope = UserScope("T06");
        await SeedTenant(Db(scope), "T06", refClientId: 606);
        // Client 606 resolves to customer code CUS-606 in BillingState.
        BillingState.Instance.SetCustomerCode(606, "CUS-606");
        // That customer has id 6060 and two owner staff codes.
        VenioState.Instance.SetCustomer("CUS-606", new VenioCustomerDto { CustomerId = 6060, Owners = ["S1", "S2"] });
        var service = Get<ICompanyProfileService>(scope);

        var patch = new JsonPatchDocument<CompanyProfileForPatchDto>();
        patch.Replace(p => p.CompanyNameEn, "Patched Ltd");
        // CertType is set by a raw operation whose value is the enum name as a string.
        patch.Operations.Add(new("replace", "/CertType", null, "Advanced"));

        Assert.True((await service.PatchCompanyProfilAsync(patch, "T060001")).isSucceed);
        var saved = await Db(scope).CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyCode == "T060001");
        Assert.Equal(("Patched Ltd", CertType.Advanced), (saved.CompanyNameEn, saved.CertType));
        // Switching to Advanced creates one task for customer 6060, assigned to both owners.
        var task = Assert.Single(VenioState.Instance.GetTasks(), t => t.CustomerId == 6060);
        Assert.Equal(["S1", "S2"], task.AssignStaffCodes);
        // One mail to the alert address names the profile, under the fixed subject checked below.
        var mail = Assert.Single(StandInServer.State.RabbitMail.MailsTo("alerts@localhost"), m => m.Html.Contains("T060001"));
        Assert.Equal("ขอใช้ใบรับรองอิเล็กทรอนิกส์ของ valdaRia", mail.Subject);

        // An unknown profile code is not patched.
        Assert.False((await service.PatchCompanyProfilAsync(patch, "NOPE")).isSucceed);
    }

    [Fact]
    public async Task D7_line_liff_ids_and_channel_token()
    {
        await using var scope = UserScope("T07");
        await SeedTenant(Db(scope), "T07");
        var service = Get<ICompanyProfileService>(scope);

        // LineLiff holds a comma-joined list, and each add appends to it.
        await service.AddLineLiff("T070002", "liff-a");
        Assert.Equal("liff-a,liff-b", (await service.AddLineLiff("T070002", "liff-b")).LineLiff);
        // Update replaces the matching id in place and keeps the order.
        Assert.Equal("liff-a,liff-c", (await service.UpdateLineLiff("T070002", "liff-b", "liff-c")).LineLiff);
        Assert.True(await service.DeleteLineLiff("T070002", "liff-a"));
        Assert.Equal("liff-c", (await Db(scope).CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyCode == "T070002")).LineLiff);
        // Updating an id not in the list, or deleting on an unknown profile, throws
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.UpdateLineLiff("T070002", "liff-zzz", "x"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.DeleteLineLiff("NOPE", "liff-c"));

        var first = await service.UpdateFirstCompanyLiff("liff-first");
        // The result is an anonymous object, so its newLineLiff property is read by reflection.
        Assert.Equal("liff-first", first.GetType().GetProperty("newLineLiff").GetValue(first));

        // Sets the liff and channel token on T070001 and on the profile sharing its tax id,
        // overwriting earlier lists; T070003, with another tax id, stays null.
        await service.UpdateLineLiffByCompanyCode("T070001", new UpdateLiffRequest { LineLiff = "liff-x", LineChanelAccessToken = "tok" });
        var profiles = await Db(scope).CompanyProfiles.AsNoTracking().Where(p => p.CompanyCode.StartsWith("T07")).OrderBy(p => p.CompanyCode).ToListAsync();
        Assert.Equal(["liff-x", "liff-x", null], profiles.Select(p => p.LineLiff));
        Assert.Equal(["tok", "tok", null], profiles.Select(p => p.LineChanelAccessToken));
        var missing = await service.UpdateLineLiffByCompanyCode("NOPE", new UpdateLiffRequest { LineLiff = "x" });
        // An unknown code gives an anonymous result whose status is false.
        Assert.Equal(false, missing.GetType().GetProperty("status").GetValue(missing));
    }

    [Fact]
    public async Task D8_certificate_request_marks_each_profile_of_the_tax_id_and_mails()
    {
        await using var scope = UserScope("T08");
        await SeedTenant(Db(scope), "T08");

        // The request takes a tax id and applies to every profile that has it.
        Assert.True(await Get<ICompanyProfileService>(scope).CERRequest(TaxA("T08")));

        var profiles = await Db(scope).CompanyProfiles.AsNoTracking().Where(p => p.CompanyCode.StartsWith("T08")).OrderBy(p => p.CompanyCode).ToListAsync();
        // The two TaxA profiles are marked, and the TaxB one stays null.
        Assert.Equal([true, true, null], profiles.Select(p => p.IsCerRequest));
        var mails = StandInServer.State.RabbitMail.MailsTo("alerts@localhost").Where(m => m.Html.Contains("T0800")).ToList();
        // One mail per marked profile.
        Assert.Equal(2, mails.Count);
        Assert.All(mails, m => Assert.Equal("New Customer Need to request Certificate", m.Subject));
    }

    [Fact]
    public async Task D9_custom_domain_is_switched_off_without_the_addon()
    {
        await using var scope = UserScope("T09");
        await SeedTenant(Db(scope), "T09", refClientId: 909);
        await SeedTenant(Db(scope), "T39", refClientId: 919);
        await SeedTenant(Db(scope), "T49", refClientId: 929);
        var db = Db(scope);
        // The first profile of each of the three tenants gets an active custom domain.
        foreach (var p in await db.CompanyProfiles.Where(p => p.CompanyCode == "T090001" || p.CompanyCode == "T390001" || p.CompanyCode == "T490001").ToListAsync())
            (p.CustomDomain, p.CustomSenderName, p.IsActiveCustomDomain) = ("mail." + p.CompanyCode + ".example.com", "Sender", true);
        await db.SaveChangesAsync();
        // Client 909 has an active plan without the addon, 919 an active plan with addon CD001,
        // and 929 a cancelled plan.
        BillingState.Instance.SetSubscription(909, new CurrentSubscriptionModel { Status = SubscriptionStatus.Active });
        BillingState.Instance.SetSubscription(919, new CurrentSubscriptionModel { Status = SubscriptionStatus.Active, AddonInSubscription = [new CurrentSubscriptionAddon { PlanCode = "CD001" }] });
        BillingState.Instance.SetSubscription(929, new CurrentSubscriptionModel { Status = SubscriptionStatus.Cancelled });

        // Checks the custom domains against each client's subscription.
        await Get<ICompanyProfileService>(scope).CheckCustomDomainAddonAsync();

        db.ChangeTracker.Clear();
        var active = await db.CompanyProfiles.Where(p => p.CustomDomain != null).ToDictionaryAsync(p => p.CompanyCode, p => p.IsActiveCustomDomain);
        // Only the active plan without the addon is switched off; the addon keeps 919 on, and the
        // cancelled plan leaves 929 as it was.
        Assert.Equal([false, true, true], new[] { "T090001", "T390001", "T490001" }.Select(c => active[c]));
    }

    [Fact]
    public async Task D10_next_auto_send_to_rd_dates()
    {
        await using var scope = UserScope("T10");
        await SeedTenant(Db(scope), "T10");
        var db = Db(scope);
        var profiles = await db.CompanyProfiles.Where(p => p.CompanyCode.StartsWith("T10")).OrderBy(p => p.CompanyCode).ToListAsync();
        (profiles[1].AutoSendRdType, profiles[2].AutoSendRdType, profiles[2].AutoSendRdCustomDay) = (AutoSendRdType.OnlyProgram, AutoSendRdType.CustomDay, 20);
        await db.SaveChangesAsync();

        var dates = await Get<ICompanyProfileService>(scope).GetNextDateAutoSendRD("T10");

        // Expected dates are derived from ZonedDateTimeHelper.Now and the first day of the next
        // month.
        var now = ZonedDateTime.ZonedDateTimeHelper.Now;
        var nextMonth = new DateTime(now.Year, now.Month, 1).AddMonths(1);
        Assert.Equal(["T100001", "T100002", "T100003"], dates.Select(d => d.CompanyProfileCode));
        // With no type, the date is now, within a minute.
        Assert.True((dates[0].NextDateAutoSendRd.Value - now).Duration() < TimeSpan.FromMinutes(1));
        // OnlyProgram gives the 10th of next month; CustomDay 20 gives the 15th.
        Assert.Equal(nextMonth.AddDays(9), dates[1].NextDateAutoSendRd);
        Assert.Equal(nextMonth.AddDays(14), dates[2].NextDateAutoSendRd);
        // An unknown tenant gives an empty list.
        Assert.Empty(await Get<ICompanyProfileService>(scope).GetNextDateAutoSendRD("NOPE"));
    }

    [Fact]
    public async Task D11_D14_companies_v1_and_v2_lists_summaries_and_exists()
    {
        await using var scope = UserScope("T11");
        await SeedTenant(Db(scope), "T11");
        await SeedTenant(Db(scope), "T12");
        (await Db(scope).Companies.SingleAsync(c => c.CompanyCode == "T12")).IsActive = false;
        await Db(scope).SaveChangesAsync();
        var service = Get<ICompanyService>(scope);

        // The paged v1 list includes the inactive T12.
        var page = await service.GetCompanies(new SyncfusionDataAdapterRequest { RequiresCounts = true });
        Assert.Contains(page.Result, c => c.CompanyCode == "T11");
        Assert.Contains(page.Result, c => c.CompanyCode == "T12");
        // Without a request, only active companies are returned.
        var active = await service.GetCompanies();
        Assert.Contains(active, c => c.CompanyCode == "T11");
        Assert.DoesNotContain(active, c => c.CompanyCode == "T12");
        var summary = await service.GetCompaiesSummary(new SyncfusionDataAdapterRequest());
        // T11's summary counts its three products.
        Assert.Equal(3, summary.Result.Single(c => c.CompanyCode == "T11").ProductCount);
        Assert.True(await service.IsExistedCompanyByCode("T11"));
        Assert.False(await service.IsExistedCompanyByCode("NOPE"));

        var v2 = Get<ICompanyV2Service>(scope);
        // The v2 grid lists inactive companies too.
        var grid = (MuiDataGridResponse<CompanyViewModel>)(await v2.GetCompanies(new MuiDataGridQueryOption { PageSize = 100 })).Data;
        Assert.Contains(grid.Result, c => c.CompanyCode == "T12");
        // The search text matches "Company T11" regardless of case and does not match T12.
        var found = (MuiDataGridResponse<valdaRia.Core.Domain.Models.CompanySummary>)(await v2.GetCompaniesSummary(new MuiDataGridQueryOption(), "company t11")).Data;
        Assert.Equal((1, "T11", 3), (found.Count, found.Result[0].CompanyCode, found.Result[0].ProductCount));
    }

    [Fact]
    public async Task D12_D13_open_api_clients_and_secrets_of_the_system_user_and_the_platform_setting()
    {
        await using var scope = UserScope("T13");
        await SeedTenant(Db(scope), "T13");
        var service = Get<ICompanyService>(scope);

        // Without a system user nothing is created.
        await service.AddOpenApiClientSecretAsync("T13", new CompanyOpenApiClientSecretModel { SecretValue = "s-0" });
        // Without a system user, no secret is created.
        Assert.Empty(await service.GetOpenApiClientSecretsAsync("T13"));

        // The first call creates a system user named "System" for the company and returns it.
        var setting = await service.GetPlatFormSettingAsync("T13");
        var systemUser = await Db(scope).Users.AsNoTracking().SingleAsync(u => u.CompanyCode == "T13" && u.DisplayName == "System");
        Assert.Equal(systemUser.UserId, setting.UserId);
        // A second call returns the same user; SingleAsync above shows no duplicate was made.
        Assert.Equal(setting.UserId, (await service.GetPlatFormSettingAsync("T13")).UserId);
        // An unknown company gives a setting with null UserId.
        Assert.Null((await service.GetPlatFormSettingAsync("NOPE")).UserId);

        await service.AddOpenApiClientSecretAsync("T13", new CompanyOpenApiClientSecretModel { SecretValue = "s-1" });
        await service.AddOpenApiClientSecretAsync("T13", new CompanyOpenApiClientSecretModel { SecretValue = "s-2" });
        var secrets = await service.GetOpenApiClientSecretsAsync("T13");
        // Both secrets share a client id made of a fixed prefix plus the system user's id, with
        // type SharedSecret.
        Assert.Equal([("valdaRia-" + systemUser.UserId, "SharedSecret"), ("valdaRia-" + systemUser.UserId, "SharedSecret")], secrets.Select(s => (s.ClientId, s.Type)));
        // An unknown company gives an empty list.
        Assert.Empty(await service.GetOpenApiClientSecretsAsync("NOPE"));
    }

    [Fact]
    public async Task D15_new_tenant_from_the_client_portal_with_master_type_defaults()
    {
        await using var scope = UserScope("T16");
        var db = Db(scope);
        // The shipped defaults of a new tenant, but BaseSizeZipXml is not a number.
        await db.MasterTypes.Where(m => m.MasterTypeId == (int)DefaultConfig.BaseSizeZipXml).ExecuteUpdateAsync(u => u.SetProperty(m => m.Value, "oops"));
        var service = Get<ICompanyV2Service>(scope);
        // A portal request with client id 1616; the address sends no BuildingNumber.
        var response = await service.CreateCompanyAsync(new CreateCompanyViewModel { CompanyName = "Portal Co", TaxId = "7770000000016", RefClientId = 1616,
            Address = new CreateCompanyAddressViewModel { BranchNo = "00000", Address1 = "12/3-4 Moo 5", Email = "owner@portal.example.com" } }, default);

        var company = await db.Companies.AsNoTracking().SingleAsync(c => c.CompanyCode == Assert.IsType<CompanyViewModel>(response.Data).CompanyCode);
        Assert.StartsWith("GO", company.CompanyCode);
        // SizeZipXml comes out 2 even though its master value was made non-numeric; the paths are
        // built from the new company code.
        Assert.Equal((Path.Combine("storage/companies", company.CompanyCode), Path.Combine("storage/input", company.CompanyCode, "Inbox"), "0 5 * * *", 1, 2, "valdaRia"),
            (company.BasePath, company.InputPath, company.CronReturn, company.Hsmslot, company.SizeZipXml, company.CertificateCustomerCode));
        var profile = await db.CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyCode == company.CompanyCode + "0001");
        // BuildingNumber "12/3-4" is the leading token of Address1, and the address email becomes
        // CreatedBy.
        Assert.Equal((company.GuId, "12/3-4", AutoSendRdType.OnlyProgram, "owner@portal.example.com"), (profile.TenantId.Value, profile.BuildingNumber, profile.AutoSendRdType.Value, profile.CreatedBy));
        var code = company.CompanyCode;
        // The product "<code>-0001" with template 0001, its token and an active storage provider
        // are all created with the company.
        Assert.True(await db.Products.AnyAsync(p => p.ProductCode == code + "-0001" && p.TemplateNo == "0001") && await db.TemplateTokens.AnyAsync(t => t.ProductCode == code + "-0001")
            && await db.CompanyStorageProviders.AnyAsync(s => s.CompanyCode == code && s.IsActive));

        // No leading house number: the sent BuildingNumber stays. A known client is not created twice.
        var next = (CompanyViewModel)(await service.CreateCompanyAsync(new CreateCompanyViewModel { CompanyName = "Moo Co", TaxId = "7770000000017",
            Address = new CreateCompanyAddressViewModel { Address1 = "Moo 5 Road", BuildingNumber = "B-7", BranchNo = "00000" } }, default)).Data;
        // Company codes are sequential, so the next number follows the first.
        Assert.Equal(int.Parse(company.CompanyCode[2..]) + 1, int.Parse(next.CompanyCode[2..]));
        Assert.Equal("B-7", (await db.CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyCode == next.CompanyCode + "0001")).BuildingNumber);
        // Client 1616 already has a company, so the result is CompanyNotAvailable.
        Assert.Equal(StatusCode.CompanyNotAvailable, (await service.CreateCompanyAsync(new CreateCompanyViewModel { CompanyName = "Dup", RefClientId = 1616 }, default)).status.Code);
    }

    [Fact]
    public async Task D16_current_company_with_its_onboarding_steps()
    {
        await using var scope = UserScope("T17");
        var company = await SeedTenant(Db(scope), "T17");
        var db = Db(scope);
        // One job with two documents, D2 at RdstatusId 4009.
        db.JobTasks.Add(new JobTask { EtaxNo = "ET-T17", CompanyCode = "T17", DateCreated = DateTime.Now });
        db.JobTaskDetails.AddRange(
            new JobTaskDetail { EtaxNo = "ET-T17", DocumentNo = "D1", CompanyCode = "T17", DateDocument = DateTime.Now, DateCreated = DateTime.Now },
            new JobTaskDetail { EtaxNo = "ET-T17", DocumentNo = "D2", CompanyCode = "T17", DateDocument = DateTime.Now, DateCreated = DateTime.Now, RdstatusId = 4009 });
        await db.SaveChangesAsync();
        var service = Get<ICompanyV2Service>(scope);

        var current = Assert.IsType<CurrentViewModel>((await service.GetCurrentCompany("T17")).Data);
        // Only steps 1 and 3 are listed at first.
        Assert.Equal((company.GuId, "1,3"), (current.GuId, string.Join(",", current.HomeSteps)));

        // With an active certificate added and D1 at RdstatusId 4003, all four steps are listed.
        db.CompanyCertificates.Add(new CompanyCertificate { CompanyCode = "T17", IsActive = true, DateCreated = DateTime.Now });
        (await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D1")).RdstatusId = 4003;
        await db.SaveChangesAsync();
        Assert.Equal([1, 2, 3, 4], ((CurrentViewModel)(await service.GetCurrentCompany("T17")).Data).HomeSteps);

        // An empty code gives CompanyRequired, and an unknown code gives CompanyNotFound.
        Assert.Equal(StatusCode.CompanyRequired, (await service.GetCurrentCompany("")).status.Code);
        Assert.Equal(StatusCode.CompanyNotFound, (await service.GetCurrentCompany("NOPE")).status.Code);
    }

    [Fact]
    public async Task D17_companies_xlsx()
    {
        await using var scope = UserScope("T18");
        await SeedTenant(Db(scope), "T18");
        await SeedTenant(Db(scope), "T81");

        // "company t" matches the names of both seeded companies.
        using var stream = await Get<ICompanyV2Service>(scope).GetCompaniesXlsx("T18", new ReportQueryXlsx { Search = "company t" });
        using var package = new ExcelPackage(stream);
        // Row 1 holds the headers, and column 2 holds the company code.
        var sheet = package.Workbook.Worksheets["Datas"];
        var codes = Enumerable.Range(1, sheet.Dimension.End.Row).Select(r => sheet.Cells[r, 2].Text).ToList();
        Assert.Equal("CompanyCode", codes[0]);
        Assert.Contains("T81", codes);
        // The sheet row is the list index + 1 because sheet rows start at 1; the T18 row shows "3"
        // in column 4 and "True" in column 6.
        Assert.Equal(("3", "True"), (sheet.Cells[codes.IndexOf("T18") + 1, 4].Text, sheet.Cells[codes.IndexOf("T18") + 1, 6].Text));

        using var none = await Get<ICompanyV2Service>(scope).GetCompaniesXlsx("T18", new ReportQueryXlsx { Search = "no such company" });
        using var empty = new ExcelPackage(none);
        // With no match, only the header row is left.
        Assert.Equal(1, empty.Workbook.Worksheets["Datas"].Dimension.End.Row);
    }

    [Fact]
    public async Task D18_line_hash_key_and_onboarding_completion()
    {
        await using var scope = UserScope("T19");
        await SeedTenant(Db(scope), "T19");
        var service = Get<ICompanyV2Service>(scope);

        // AsNoTracking makes each read see the saved value.
        Task<Company> Read() => Db(scope).Companies.AsNoTracking().SingleAsync(c => c.CompanyCode == "T19");
        Assert.True(await service.UpdateCompanyForLineMessage("T19"));
        var first = (await Read()).HashKey;
        Assert.True(await service.UpdateCompanyForLineMessage("T19"));
        Assert.Matches("^[0-9a-f]{16}$", first);
        // Each call stores a new HashKey of 16 hex digits.
        Assert.NotEqual(first, (await Read()).HashKey);

        // Completing onboarding a second time still returns true.
        Assert.True(await service.UpdateOnboardingCompletion("T19"));
        Assert.True(await service.UpdateOnboardingCompletion("T19"));
        Assert.True((await Read()).IsOnboardingCompleted);
        // An unknown code gives false for both updates.
        Assert.False(await service.UpdateCompanyForLineMessage("NOPE"));
        Assert.False(await service.UpdateOnboardingCompletion("NOPE"));
    }

    private static async Task SeedRegistrations(ValdaRiaDbContext db, string prefix)
    {
        // Two registrations; the second is the later one and has branch 00001.
        db.TraderRegistrations.AddRange(
            new TraderRegistration { ProfileCode = prefix + "-1", TaxId = "8880000000001", CompanyName = prefix + " One", CompanyBranch = "00000", Timestamp = new DateTime(2025, 3, 1), DateCreated = DateTime.Now },
            new TraderRegistration { ProfileCode = prefix + "-2", TaxId = "8880000000002", CompanyName = prefix + " Two", CompanyBranch = "00001", Timestamp = new DateTime(2025, 3, 5), DateCreated = DateTime.Now });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task D25_D26_trader_registrations_list_xlsx_and_status_push_to_the_ebxml_gateway()
    {
        await using var scope = UserScope("T25");
        await SeedRegistrations(Db(scope), "REG25");
        var service = Get<ITraderRegistrationsV2Service>(scope);

        // Newest Timestamp first, filtered to this test's rows because the table is shared.
        var grid = (MuiDataGridResponse<TraderRegistration>)(await service.GetTraders(new MuiDataGridQueryOption { PageSize = 100 })).Data;
        Assert.Equal(["REG25-2", "REG25-1"], grid.Result.Where(t => t.ProfileCode.StartsWith("REG25")).Select(t => t.ProfileCode));

        // Search and a date range that only the later registration falls in.
        using var stream = await service.GetTradersXlsx("T25", new ReportQueryXlsx { Search = "REG25", DateStart = new DateTime(2025, 3, 2), DateEnd = new DateTime(2025, 3, 31) });
        using var package = new ExcelPackage(stream);
        var sheet = package.Workbook.Worksheets["Datas"];
        // A header row plus one data row.
        Assert.Equal(2, sheet.Dimension.End.Row);
        // Name, tax id, date as dd-MM-yyyy, branch and a boolean column.
        Assert.Equal(("REG25 Two", "8880000000002", "05-03-2025", "00001", "False"),
            (sheet.Cells[2, 1].Text, sheet.Cells[2, 2].Text, sheet.Cells[2, 3].Text, sheet.Cells[2, 4].Text, sheet.Cells[2, 5].Text));

        // A known profile code: the status is posted to the EbXml gateway with its tax id.
        Assert.True(await service.UpdateRegistrationStatus("REG25-2", "Approved"));
        // An unknown code gives false.
        Assert.False(await service.UpdateRegistrationStatus("REG25-unknown", "Approved"));
        // A 500 from the gateway makes the push fail, yet the post is still recorded; the code is
        // reset to 200 afterwards because the state is static.
        StandInServer.State.EbXml.ResponseStatusCode = 500;
        Assert.False(await service.UpdateRegistrationStatus("REG25-1", "Rejected"));
        StandInServer.State.EbXml.ResponseStatusCode = 200;

        var posts = StandInServer.State.EbXml.Posts.Where(p => p.TaxId.StartsWith("888")).ToList();
        // Each post carries the registration's tax id, a fixed party id and the status.
        Assert.Equal([("8880000000002", "0994000158441", "Approved"), ("8880000000001", "0994000158441", "Rejected")],
            posts.Select(p => (p.TaxId, p.PartyId, p.Status)));
    }

    [Fact]
    public async Task D27_rd_pushes_keep_the_first_of_each_profile_code_and_accept_the_registration()
    {
        await using var scope = UserScope("T27");
        var service = Get<IRdResponseService>(scope);

        // Helpers that push a trader registration and an RD profile, with tax id "999" + code.
        Task Register(string code, string name) => service.AddTraderRegisterAsync(new TraderRegistration { ProfileCode = code, TaxId = "999" + code, CompanyName = name, Timestamp = DateTime.Now, DateCreated = DateTime.Now });
        Task Profile(string code, string status) => service.AddRdProfileAsync(new RdProfile { ProfileCode = code, TaxId = "999" + code, Status = status, Timestamp = DateTime.Now, DateCreated = DateTime.Now });
        // Two registrations for RD27-1, then one for RD27-2.
        await Register("RD27-1", "First");
        await Register("RD27-1", "Second");
        await Register("RD27-2", "Other");
        // Two profiles for RD27-1, and one for a code with no registration.
        await Profile("RD27-1", "Accepted");
        await Profile("RD27-1", "Again");
        await Profile("RD27-none", "Accepted");

        var db = Db(scope);
        var registrations = await db.TraderRegistrations.AsNoTracking().Where(t => t.ProfileCode.StartsWith("RD27")).OrderBy(t => t.ProfileCode).ToListAsync();
        // The first registration per code is kept ("First"), and an RD profile marks its
        // registration accepted; RD27-2 has no profile and stays unaccepted.
        Assert.Equal([("RD27-1", "First", true), ("RD27-2", "Other", false)], registrations.Select(t => (t.ProfileCode, t.CompanyName, t.IsAccepted)));
        // Only the first profile per code is kept, and a profile without a registration is still
        // stored.
        Assert.Equal([("RD27-1", "Accepted"), ("RD27-none", "Accepted")],
            (await db.RdProfiles.Where(p => p.ProfileCode.StartsWith("RD27")).OrderBy(p => p.ProfileCode).ToListAsync()).Select(p => (p.ProfileCode, p.Status)));
    }

    [Fact]
    public async Task Rules_auto_send_rd_date_unset_custom_day_and_a_past_month()
    {
        await using var scope = UserScope("T20");
        var repository = Get<ICompanyProfileRepository>(scope);
        // A fixed "now" keeps the expected dates exact.
        var now = new DateTime(2025, 3, 20, 9, 0, 0);
        // The trailing 10 is the day used when CustomDay has no day, as the second assert shows.
        DateTime? Date(AutoSendRdType? type, int? day, DateTime document) =>
            repository.GetDateAutoSendRD(now, document, new CompanyProfile { AutoSendRdType = type, AutoSendRdCustomDay = day }, 10);
        // CustomDay 3, for a document of the current month, gives day 3 of next month.
        Assert.Equal(new DateTime(2025, 4, 3), Date(AutoSendRdType.CustomDay, 3, new DateTime(2025, 3, 2)));
        // With no custom day, day 10 of next month.
        Assert.Equal(new DateTime(2025, 4, 10), Date(AutoSendRdType.CustomDay, null, new DateTime(2025, 3, 2)));
        // OnlyProgram with a document from an earlier month gives now itself.
        Assert.Equal(now, Date(AutoSendRdType.OnlyProgram, null, new DateTime(2025, 1, 31)));
        // No profile gives null.
        Assert.Null(repository.GetDateAutoSendRD(now, now, null, 10));
    }
}
