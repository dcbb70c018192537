/*
 * Integration tests for coin pricing and payment, and for several smaller services: stored
 * subscriptions, addresses, certificates, customers, line addresses, API keys, version, languages
 * and products. Every service comes from a scope of the shared ValdaRiaFixture. A test seeds rows
 * with Seed, then sets the client's plan, balance and token mapping in the static Billing and
 * StandInServer state. It then calls services from a scope made by Scope, whose HttpContext
 * carries the chosen user and bearer token, or nothing for internal calls. Because the database
 * and that state outlive each test, every test keeps to its own company codes and client ids, and
 * its asserts read back results, payments, balances, request headers, mails and files.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using valdaRia.Core.Application.Services.V2;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.Addresses;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.Billing;
using valdaRia.Stubs.Services.StandIn;
using Xunit;
using Status = valdaRia.Domain.Core.Enums.HttpStatusCode;

namespace valdaRia.Tests;

/// <summary>
/// xUnit creates one ValdaRiaFixture for the whole class and hands it to every test instance, so
/// rows seeded by one test are still in the database for the next.
/// </summary>
public class CoinAndSmallServiceTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// Static StandInServer state keyed by client id; subscriptions, balances and recorded payments
    /// set here survive from one test to the next.
    /// </summary>
    private static BillingState Billing => StandInServer.State.ClientPortal.Billing;
    /// <summary>
    /// The period runs from ten days ago to twenty days ahead, so documents that Issued dates today
    /// fall inside it and count toward the plan's usage, as the overage figures in D20 show.
    /// </summary>
    private static readonly DateTime PeriodStart = DateTime.Today.AddDays(-10), PeriodEnd = DateTime.Today.AddDays(20);

    // A scope acting as a signed-in user (or as the system); a token also goes in the Authorization header.
    private AsyncServiceScope Scope(string userId = null, string token = null)
    {
        // fixture.Scope gives a fresh service scope; the caller disposes it with await using.
        var scope = fixture.Scope();
        HttpContext context = null;
        // With no userId the context stays null; the tests use this for internal (OpenApi) calls
        // where no user is signed in.
        if (userId != null)
        {
            // The user id travels as a "sub" claim; the non-empty authentication type "test" makes
            // the identity count as authenticated.
            context = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", userId) }, "test")) };
            // D21 checks that this exact header value reaches the pay request sent for a Web
            // module.
            if (token != null) context.Request.Headers.Authorization = "Bearer " + token;
        }
        // Assigned even when null, so a context left on the accessor by an earlier scope cannot
        // carry a user into a call meant to run without one.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return scope;
    }

    private static T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Seeding uses its own scope and context, saved and disposed before the test resolves its
    /// services, so those services read the rows from the database rather than sharing tracked
    /// entities.
    /// </summary>
    private async Task Seed(params object[] rows)
    {
        await using var scope = fixture.Scope();
        var db = Get<ValdaRiaDbContext>(scope);
        // AddRange on the context accepts entities of mixed types and adds each one to the set of
        // its runtime type, which is why rows is an object array.
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// features defaults to 0, meaning no flags; with clientId null the company has no billing
    /// client, the case D19 uses to get no response at all.
    /// </summary>
    private static Company Company(string code, int? clientId = null, EnabledFeatures features = 0) => new()
    { CompanyCode = code, CompanyName = code + " Co", GuId = Guid.NewGuid(), RefClientId = clientId, EnabledFeatures = features, EmailAlert = "alert@" + code + ".test", IsActive = true };

    /// <summary>
    /// TenantId ties the profile to the company's GuId; sms sets IsSendSms, which decides whether
    /// SMS coins are charged for documents of this seller.
    /// </summary>
    private static CompanyProfile Profile(Company company, string code, string taxId, bool sms) => new()
    { CompanyCode = code, TenantId = company.GuId, TaxId = taxId, BranchNo = "00000", CompanyName = code, IsSendSms = sms, IsActive = true };

    // Issued documents of the company in the current period.
    private static IEnumerable<object> Issued(string companyCode, int count) => Enumerable.Range(1, count).Select(i => (object)new JobTaskDetail
    { EtaxNo = companyCode + "-E", DocumentNo = "D" + i, CompanyCode = companyCode, StatusId = (int)JobStatus.Success, DateCreated = DateTime.Today, DateDocument = DateTime.Today })
        .Prepend(new JobTask { EtaxNo = companyCode + "-E", CompanyCode = companyCode, StatusId = (int)JobStatus.Success, DateCreated = DateTime.Today });

    /// <summary>
    /// limit is how many documents the plan allows in the period, perTrans the coins for each
    /// document past it and perSms the coins per SMS; the default status 11001 is the one D20 sees
    /// as active.
    /// </summary>
    private static CurrentSubscriptionModel PortalPlan(int limit, decimal perTrans, decimal perSms, int status = 11001) => new()
    {
        Status = status, StartDate = PeriodStart, EndDate = PeriodEnd,
        SubscriptionItem = new CurrentSubscriptionItem { Plan = new CurrentSubscriptionPlan { PlanCode = "PORTAL" } },
        Transaction = new CurrentSubscriptionTransaction { TransactionLimit = limit, CoinPerTrans = perTrans, CoinPerSms = perSms }
    };

    /// <summary>
    /// Builds one delivery with one document per seller tax id given; repeating a tax id makes
    /// several documents for the same seller.
    /// </summary>
    private static DataImportModel Import(params string[] sellerTaxIds) => new()
    {
        DeliveryModels = { new DeliveryModel { Documents = sellerTaxIds.Select(t => new Document { Header = new Header { SellerTradeParty = { TaxId = t } } }).ToList() } }
    };

    // Company with portal plan (limit 4, 2 coins a document, 1 coin an SMS), 3 documents issued, two profiles, balance 50.
    private async Task<Company> SeedPortalClient(string code, int clientId)
    {
        // With clientId 611 and code "GO00611" the profiles are GO006110001 (tax id
        // "6110000000001", SMS on) and GO006110002 (tax id "6110000000002", SMS off).
        var company = Company(code, clientId);
        await Seed(new object[] { company, Profile(company, code + "0001", clientId + "0000000001", true), Profile(company, code + "0002", clientId + "0000000002", false) }
            .Concat(Issued(code, 3)).ToArray());
        // Plan and balance live in the billing state keyed by client id, not in the database.
        Billing.SetSubscription(clientId, PortalPlan(4, 2m, 1m));
        Billing.SetBalance(clientId, 50m);
        // Maps bearer token "tok-611" (for example) to client 611; Web calls use this mapping to
        // find the client from the user's token.
        StandInServer.State.ClientPortal.SetClientForToken("tok-" + clientId, clientId);
        return company;
    }

    [Fact]
    public async Task D19_current_subscription_comes_from_the_portal_by_token_or_internal_call()
    {
        var company = await SeedPortalClient("GO00601", 601);
        var none = Company("GO00602", 602);
        await Seed(none);
        await using var scope = Scope("u601", "tok-601");
        var coins = Get<ICoinService>(scope);

        // A "Web" call reads the plan through the user's bearer token, and the response carries
        // status code "1000" on success.
        var web = await coins.GetCurrentSubscriptionAsync(company, "Web", default);
        Assert.Equal("1000", web.Status.Code);
        Assert.Equal(11001, web.Data.Status);
        Assert.Equal(4, web.Data.Transaction.TransactionLimit);

        // "OpenApi" fetches the same plan internally by the company's client id, with no token
        // involved.
        var internalCall = await coins.GetCurrentSubscriptionAsync(company, "OpenApi", default);
        Assert.Equal("PORTAL", internalCall.Data.SubscriptionItem.Plan.PlanCode);

        // Company 602 has a client id but no plan set, so the response exists but its Data is
        // null.
        Assert.Null((await coins.GetCurrentSubscriptionAsync(none, "OpenApi", default)).Data);
        // A company with no client id, never seeded, yields no response object at all.
        Assert.Null(await coins.GetCurrentSubscriptionAsync(Company("GO00603"), "OpenApi", default));
    }

    [Fact]
    public async Task D20_coin_preview_prices_overage_and_sms_for_one_document_and_per_excel_seller()
    {
        await SeedPortalClient("GO00611", 611);
        await using var scope = Scope("u611", "tok-611");
        var coins = Get<ICoinService>(scope);

        // The tax id is the 13 digits plus branch "00000", which picks GO006110001 with SMS on.
        // Worked: 3 issued + 2 new = 5 against a limit of 4, so one document is over at 2 coins; 2
        // SMS at 1 coin each adds 2; the total of 4 is checked against the balance of 50.
        var modal = await coins.GetPreCreateDocumentModal("GO00611", "6110000000001" + "00000", "Web", default, count: 2);
        Assert.True(modal.IsSubscriptionActive);
        Assert.True(modal.ProfileHasSms);
        Assert.Equal(2m, modal.CoinForDocument);   // 3 issued + 2 new against a limit of 4: one over
        Assert.Equal(2m, modal.CoinForSms);
        Assert.Equal(4m, modal.TotalCoinNeeded);
        Assert.Equal(50m, modal.CoinBalance);
        // The bare 13-digit tax id without the branch suffix comes back with the subscription
        // inactive.
        Assert.False((await coins.GetPreCreateDocumentModal("GO00611", "6110000000001", "Web", default)).IsSubscriptionActive);

        // The company code "GO00611" is answered as its first profile GO006110001, while a profile
        // code is taken as given; sellers come back in request order.
        var excel = await coins.GetPreCreateDocumentExcelAsync("GO00611", new[]
        {
            new SellerCompanyCodeWithCount { CompanyCode = "GO00611", Count = 2 },
            new SellerCompanyCodeWithCount { CompanyCode = "GO006110002", Count = 1 }
        }, "WebExcel", default);
        Assert.Equal(new[] { "GO006110001", "GO006110002" }, excel.Sellers.Select(s => s.CompanyCode));
        // Usage carries on from one seller to the next. The first seller takes usage from 3 to 5:
        // one over at 2 coins plus 2 SMS makes 4. The second takes it to 6: its document is over
        // at 2 coins and that profile sends no SMS, making 2. The total is 6.
        Assert.Equal(new[] { 4m, 2m }, excel.Sellers.Select(s => s.TotalCoinPerCompany));
        Assert.Equal(6m, excel.TotalCoinNeeded);
        Assert.Equal(50m, excel.CoinBalance);

        // An unknown company still yields exactly one seller entry, marked inactive.
        var unknown = await coins.GetPreCreateDocumentExcelAsync("NOPE1", new[] { new SellerCompanyCodeWithCount { CompanyCode = "X", Count = 1 } }, "Web", default);
        Assert.False(Assert.Single(unknown.Sellers).IsSubscriptionActive);
    }

    // Stored plan PLAN-T: limit 2, tiers 1–3 @1.5 and 4–100 @1.25, 0.5 coin an SMS; item codes per type.
    private async Task SeedStoredPlanClient(string code, int clientId, decimal balance)
    {
        var company = Company(code, clientId);
        // The two SubscriptionDetailItems map PLAN-T's type 1 to ITEM-DOC and type 2 to ITEM-SMS;
        // payments and CreatePaymentItemList report these item codes.
        await Seed(new object[] { company, Profile(company, code + "0001", "1111111111111", true),
            new SubscriptionDetailItems { PlanCode = "PLAN-T", Type = 1, ItemCode = "ITEM-DOC" }, new SubscriptionDetailItems { PlanCode = "PLAN-T", Type = 2, ItemCode = "ITEM-SMS" } }
            .Concat(Issued(code, 1)).ToArray());
        await using var scope = fixture.Scope();
        // Unlike the portal plans, this plan is written to the database by the subscription
        // service, with its SMS price and coin tiers; the seeded profile "1111111111111" has SMS
        // on and one document is already issued.
        Assert.True(await Get<ISubscriptionV2Service>(scope).UpdateSubscription(new SubscriptionDto
        {
            RefClientId = clientId.ToString(), CompanyCode = code, PlanCode = "PLAN-T", StatusId = 11003, LimitTransaction = 2, StartDate = PeriodStart, EndDate = PeriodEnd,
            SubscriptionDetails = new SubscriptionDetailDto { SmsCoin = 0.5m, CoinVolume = new() { new() { StartQty = 1, EndQty = 3, Coin = 1.5m }, new() { StartQty = 4, EndQty = 100, Coin = 1.25m } } }
        }));
        // The balance is set after the plan is stored; the billing state keeps it per client id.
        Billing.SetBalance(clientId, balance);
        StandInServer.State.ClientPortal.SetClientForToken("tok-" + clientId, clientId);
    }

    [Fact]
    public async Task D21_an_import_is_priced_by_tier_and_sms_and_paid_from_the_balance()
    {
        await SeedStoredPlanClient("GO00621", 621, 10m);
        await using (var scope = Scope())
        {
            // One issued plus three imported documents against a limit of 2 puts two over. The
            // third document's seller tax id has no profile, so it counts as a document but adds
            // no SMS.
            var used = await Get<ICoinService>(scope).CalculateAndPay("GO00621", Import("1111111111111", "1111111111111", "2222222222222"), "OpenApi", default);
            Assert.Equal(3.75m, used);   // positions 3–4: 1.5 + 1.25, and 2 SMS at 0.5
        }
        // One accepted payment is recorded, split by item code: 1.5 + 1.25 = 2.75 for ITEM-DOC and
        // 2 × 0.5 = 1.0 for ITEM-SMS.
        var payment = Assert.Single(Billing.GetPayments(621));
        Assert.True(payment.Accepted);
        Assert.Equal(new[] { ("ITEM-DOC", 2.75m), ("ITEM-SMS", 1.0m) }, payment.Items.Select(i => (i.ItemCode, i.Amount)));
        // 10 − 3.75 = 6.25 is left on the balance.
        Assert.Equal(6.25m, Billing.GetBalance(621));

        Billing.SetBalance(621, 0.2m);   // not enough for one SMS: refused, nothing deducted
        await using (var scope = Scope())
        {
            // -1 is the result for a refused payment.
            Assert.Equal(-1m, await Get<ICoinService>(scope).CalculateAndPay("GO00621", Import("1111111111111"), "OpenApi", default));
        }
        Assert.Equal(0.2m, Billing.GetBalance(621));
        // The refused attempt is still recorded as a payment, with Accepted false.
        Assert.False(Billing.GetPayments(621).Last().Accepted);
    }

    [Fact]
    public async Task D21_payment_items_from_a_request_and_their_errors()
    {
        await SeedStoredPlanClient("GO00622", 622, 5m);
        // Item codes here are the plan's types (1 for documents, 2 for SMS), which map to ITEM-DOC
        // and ITEM-SMS.
        var request = new CoinPaymentRequestModel { ItemCodes = { new() { ItemCode = 1, Amount = 3m }, new() { ItemCode = 2, Amount = 2m } }, Remark = "manual" };
        await using (var scope = Scope("u622", "tok-622"))   // a web module pays with the user's token
        {
            var coins = Get<ICoinService>(scope);
            var items = await coins.CreatePaymentItemList("GO00622", request, "Web", default);
            // The type 1 amount stays 3, while the type 2 amount of 2 comes back as 1, equal to 2
            // × the plan's 0.5 SMS coin. Paying 3 + 1 from a balance of 5 leaves 1.
            Assert.Equal(new[] { 3m, 1m }, items.Select(i => i.Amount));
            Assert.Equal(1m, Assert.IsType<CoinBalanceModel>((await coins.SendItemsToPay("GO00622", request, "Web", default)).Data).Amount);
            // The pay call for client 622 carried the signed-in user's token.
            Assert.Equal("Bearer tok-622", StandInServer.State.Requests.Last(r => r.Path.EndsWith("/622/pay")).Headers["Authorization"]);
        }
        await using (var scope = Scope())
        {
            var coins = Get<ICoinService>(scope);
            // Type 3 has no item code under PLAN-T, so no list is built.
            Assert.Null(await coins.CreatePaymentItemList("GO00622", new CoinPaymentRequestModel { ItemCodes = { new() { ItemCode = 3, Amount = 1m } } }, "OpenApi", default));
            // The balance is now 1 and the same request needs 4, so the payment is refused and an
            // error message comes back as Data.
            var refused = await coins.SendItemsToPay("GO00622", request, "OpenApi", default);
            Assert.Contains("Insufficient", Assert.IsType<ResponseMessage.ResponseErrorMessage>(refused.Data).Message);
        }
        await using (var scope = Scope())
        {
            // An unknown company code also returns an error message rather than throwing.
            Assert.IsType<ResponseMessage.ResponseErrorMessage>((await Get<ICoinService>(scope).SendItemsToPay("NOPE2", request, "OpenApi", default)).Data);
        }
    }

    [Fact]
    public async Task D21_within_allowance_nothing_is_paid_and_without_any_subscription_the_charge_fails()
    {
        var company = Company("GO00623", 623);
        // The profile has SMS off, and client 623 has no plan at all yet.
        await Seed(company, Profile(company, "GO006230001", "3333333333333", false));
        await using (var scope = Scope())
        {
            var coins = Get<ICoinService>(scope);
            // With no plan anywhere, calculating the charge fails and paying returns -1.
            Assert.False((await coins.TransactionCalculate("GO00623", Import("3333333333333"), "OpenApi", default)).IsSuccess);
            Assert.Equal(-1m, await coins.CalculateAndPay("GO00623", Import("3333333333333"), "OpenApi", default));
        }
        Billing.SetSubscription(623, PortalPlan(10, 2m, 1m));
        await using (var scope = Scope())
        {
            // There is no stored plan, so the portal plan applies: 2 documents against a limit of
            // 10, with no SMS, cost 0.
            Assert.Equal(0m, await Get<ICoinService>(scope).CalculateAndPay("GO00623", Import("3333333333333", "3333333333333"), "OpenApi", default));
        }
        Billing.SetSubscription(623, PortalPlan(0, 2m, 1m, status: 11002));   // inactive
        await using (var scope = Scope())
        {
            // With status 11002 the modal reports the subscription inactive.
            Assert.False((await Get<ICoinService>(scope).GetPreCreateDocumentModal("GO00623", "3333333333333", "OpenApi", default)).IsSubscriptionActive);
        }
        // Neither the failed charge nor the zero-cost one recorded a payment, unlike the refusal
        // in D21, which is recorded.
        Assert.Empty(Billing.GetPayments(623));
    }

    [Fact]
    public async Task D20_D21_a_stored_flat_priced_plan_prices_the_documents_over_its_limit()
    {
        var company = Company("GO00624", 624);
        await Seed(new object[] { company, Profile(company, "GO006240001", "4444444444444", false) }.Concat(Issued("GO00624", 1)).ToArray());
        await using var scope = Scope();
        // A stored plan with a flat CoinPerTrans and no tiers.
        Assert.True(await Get<ISubscriptionV2Service>(scope).UpdateSubscription(new SubscriptionDto
        {
            RefClientId = "624", CompanyCode = "GO00624", PlanCode = "PLAN-F", StatusId = 11001, LimitTransaction = 2, StartDate = PeriodStart, EndDate = PeriodEnd,
            SubscriptionDetails = new SubscriptionDetailDto { SmsCoin = 1m, CoinPerTrans = 2m }
        }));
        var coins = Get<ICoinService>(scope);

        // 1 issued + 3 new against a limit of 2: two over at 2 coins each.
        Assert.Equal(4m, (await coins.GetPreCreateDocumentModal("GO00624", "4444444444444", "OpenApi", default, count: 3)).CoinForDocument);
        // The same three documents sent as an import give a single type 1 item of 4 coins; the
        // profile has SMS off, so no SMS item appears.
        var charge = await coins.TransactionCalculate("GO00624", Import("4444444444444", "4444444444444", "4444444444444"), "OpenApi", default);
        Assert.Equal((1, 4m), (charge.RequestModel.ItemCodes.Single().ItemCode, charge.RequestModel.ItemCodes.Single().Amount));
    }

    [Fact]
    public async Task D22_D23_coin_balance_and_service_cost_categories()
    {
        await SeedPortalClient("GO00631", 631);
        // The parent row is found by the categories code, and its children are the service-cost
        // categories.
        var parent = new MasterType { MasterTypeId = 9100, Code = valdaRia.Domain.Core.Constants.Constants.CoinServiceCostCategories, Name = "Costs", IsActive = true };
        await Seed(parent);
        // OLD is inactive and is dropped; the rest come back by Sequence, so DOC (1) precedes SMS
        // (2) even though it is seeded second.
        await Seed(new MasterType { MasterTypeId = 9101, ParentId = 9100, Code = "SMS", Name = "SMS", Value = "0.5", Sequence = 2, IsActive = true },
            new MasterType { MasterTypeId = 9102, ParentId = 9100, Code = "DOC", Name = "Document", Value = "1.25", Sequence = 1, IsActive = true },
            new MasterType { MasterTypeId = 9103, ParentId = 9100, Code = "OLD", Name = "Old", Sequence = 3, IsActive = false });
        await using var scope = Scope("u631", "tok-631");
        var coins = Get<ICoinService>(scope);

        // The balance of 50 comes from the billing state, reached through the user's token.
        Assert.Equal(50m, Assert.IsType<CoinBalanceModel>((await coins.GetBalance("GO00631", default)).Data).Amount);
        // An unknown company gives a NotFound status.
        Assert.Equal(Status.NotFound, (await coins.GetBalance("NOPE3", default)).status.Code);
        var categories = Assert.IsType<List<MasterType>>((await coins.GetAllServiceCost(default)).Data);
        Assert.Equal(new[] { "DOC", "SMS" }, categories.Select(c => c.Code));
    }

    [Fact]
    public async Task D24_stored_subscription_is_saved_updated_and_read_back_with_its_tiers()
    {
        await SeedStoredPlanClient("GO00641", 641, 0m);
        await using var scope = Scope();
        var service = Get<ISubscriptionV2Service>(scope);
        // Stored subscriptions are looked up by RefClientId as a string.
        var stored = await service.GetSubscription("641");
        Assert.Equal(("PLAN-T", 2, 0.5m), (stored.PlanCode, stored.LimitTransaction, stored.SubscriptionDetails.SmsCoin));
        Assert.Equal(new[] { 1.5m, 1.25m }, stored.SubscriptionDetails.CoinVolume.Select(t => t.Coin));

        stored.LimitTransaction = 50;
        // Replaces the two tiers with a single one.
        stored.SubscriptionDetails.CoinVolume = new() { new() { StartQty = 1, EndQty = 10, Coin = 1m } };
        Assert.True(await service.UpdateSubscription(stored));
        var updated = await service.GetSubscription("641");
        Assert.Equal((50, 1), (updated.LimitTransaction, updated.SubscriptionDetails.CoinVolume.Count));
        // Updating keeps one Subscription row for the client rather than adding a second one.
        Assert.Equal(1, await Get<ValdaRiaDbContext>(scope).Subscriptions.CountAsync(s => s.RefClientId == "641"));

        // Type 2 of PLAN-T resolves to ITEM-SMS, and a type with no mapping gives null.
        Assert.Equal("ITEM-SMS", await service.GetItemCodeByPlanCode("PLAN-T", 2));
        Assert.Null(await service.GetItemCodeByPlanCode("PLAN-T", 9));
        // An unknown client id gives null, not an exception.
        Assert.Null(await service.GetSubscription("99999"));
    }

    [Fact]
    public async Task D28_address_drop_downs_by_code_or_text_and_code_lookups_are_cached()
    {
        await Seed(new Province { ProvinceCode = "81", ProvinceName = "กระบี่", ProvinceNameEn = "Krabi" }, new Province { ProvinceCode = "82", ProvinceName = "พังงา", ProvinceNameEn = "Phang Nga" },
            new District { DistrictCode = "8101", DistrictName = "เมืองกระบี่", DistrictNameEn = "Mueang Krabi", ProvinceCode = "81" },
            new District { DistrictCode = "8102", DistrictName = "เขาพนม", DistrictNameEn = "Khao Phanom", ProvinceCode = "81" },
            new SubDistrict { SubDistrictCode = "810101", SubDistrictName = "ปากน้ำ", SubDistrictNameEn = "Pak Nam", DistrictCode = "8101" },
            new SubDistrict { SubDistrictCode = "810102", SubDistrictName = "กระบี่น้อย", SubDistrictNameEn = "Krabi Noi", DistrictCode = "8101" },
            new Post { PostCode = "81000", SubDistrictCode = "810101" }, new Post { PostCode = "81000", SubDistrictCode = "810102" });
        await using var scope = Scope();
        var address = Get<IAddressV2Service>(scope);
        // Each address call returns a ResponseMessage whose Data must be a list of drop-down
        // items.
        List<AddressDropDownModel> Items(ResponseMessage r) => Assert.IsType<List<AddressDropDownModel>>(r.Data);

        Assert.Contains(Items(await address.GetAllProvincesAsync(default)), p => p.Code == "82" && p.NameEn == "Phang Nga");
        // "81" is a province code, so both of its districts come back.
        Assert.Equal(2, Items(await address.GetAllDistrictAsync("81", default)).Count);
        // "phanom" matches "Khao Phanom" by its English name despite the difference in case, and
        // nothing else matches.
        Assert.Equal("8102", Assert.Single(Items(await address.GetAllDistrictAsync("phanom", default))).Code);
        Assert.Equal(2, Items(await address.GetAllSubDistrictAsync("8101", default)).Count);
        // Both post rows share "81000"; asking by sub-district 810102 returns only its own row.
        Assert.Equal("81000", Items(await address.GetAllZipCodesAsync("810102", default)).Single().Code);
        // An unknown code yields the no-data status instead of an empty list.
        Assert.Equal(Status.HttpStatusCodeNoData, (await address.GetAllDistrictAsync("99", default)).status.Code);

        // A third district of province 81 whose English name also contains "Phanom". The next two
        // calls then tell a cached lookup, which stays at 2, from an uncached one, which goes from
        // 1 to 2.
        await Seed(new District { DistrictCode = "8103", DistrictName = "อ่าวลึก", DistrictNameEn = "Ao Luek Phanom", ProvinceCode = "81" });
        Assert.Equal(2, Items(await address.GetAllDistrictAsync("81", default)).Count);       // cached by code
        Assert.Equal(2, Items(await address.GetAllDistrictAsync("phanom", default)).Count);   // text is never cached
    }

    [Fact]
    public async Task D29_certificates_are_uploaded_paid_mailed_and_cancelled()
    {
        // No client id is given, so the certificate flow needs no billing plan.
        var company = Company("GO00651");
        await Seed(company, Profile(company, "GO006510001", "0105500000001", false), new User { UserId = "u651", CompanyCode = "GO00651", IsActive = true });
        // A three-byte file posted under the form field "files".
        static IFormFile File(string name) => new FormFile(new MemoryStream(new byte[] { 1, 2, 3 }), 0, 3, "files", name);
        // The mail count is taken first because the mail list is shared state.
        var mails = StandInServer.State.RabbitMail.Mails.Count;
        await using var scope = Scope("u651");
        var certificates = Get<ICompanyCertificateV2Service>(scope);

        // Two PDFs, one with an upper-case extension, go into one unpaid batch.
        var request = Assert.IsType<List<CompanyCertificate>>((await certificates.AddCompanyCertificate("0105500000001", new[] { File("pp20-a.pdf"), File("pp20-b.PDF") }, default)).Data);
        Assert.All(request, c => Assert.False(c.BatchIsPaid));
        // PDFs are stored under CompanyCert/<tax id>/pp20 below the configured storage root.
        Assert.True(System.IO.File.Exists(Path.Combine(fixture.Configuration["StorageSettings:RootPath"], "CompanyCert", "0105500000001", "pp20", "pp20-a.pdf")));
        // Uploading an unpaid batch sends no mail.
        Assert.Equal(mails, StandInServer.State.RabbitMail.Mails.Count);

        // Marking the batch paid sends one mail to the alert address, with both files attached and
        // the tax id in its body.
        Assert.Equal(Status.OK, (await certificates.UpdatePaidCompanyCertificateAsync(request[0].BatchId, default)).status.Code);
        var mail = StandInServer.State.RabbitMail.Mails.Last();
        Assert.Equal(("alerts@localhost", 2), (mail.To.Single(), mail.AttachmentCount));
        Assert.Contains("0105500000001", mail.Html);
        var active = await certificates.GetActiveBatchInfoAsync("0105500000001", default);
        // Every certificate of the batch is now paid.
        Assert.Equal(2, active.Count(c => c.BatchIsPaid));

        // Cancelling the batch leaves no active certificates for the tax id.
        Assert.Equal(Status.OK, (await certificates.CancelCertificateAsync(request[0].BatchId, default)).status.Code);
        Assert.Empty(await certificates.GetActiveBatchInfoAsync("0105500000001", default));

        // A .cer file goes into a batch that is paid at once and mailed with its single
        // attachment.
        var cer = Assert.IsType<List<CompanyCertificate>>((await certificates.AddCompanyCertificate("0105500000001", new[] { File("cert.cer") }, default)).Data);
        Assert.True(Assert.Single(cer).BatchIsPaid);
        Assert.Equal(1, StandInServer.State.RabbitMail.Mails.Last().AttachmentCount);
        // After the .cer upload, the profile with that tax id reads CertType Standard.
        Assert.Equal(CertType.Standard, (await Get<ValdaRiaDbContext>(scope).CompanyProfiles.AsNoTracking().SingleAsync(p => p.CompanyCode == "GO006510001")).CertType);

        // A .txt file is rejected with V6InvalidInput.
        Assert.Equal(Status.V6InvalidInput, (await certificates.AddCompanyCertificate("0105500000001", new[] { File("cert.txt") }, default)).status.Code);
        Assert.Equal(Status.DocumentNotFinds, (await certificates.CancelCertificateAsync(Guid.NewGuid(), default)).status.Code);
        // A name sent with folders is stored by its file name, in the tax id's folder.
        Assert.Equal("cert2.cer", Assert.Single(Assert.IsType<List<CompanyCertificate>>((await certificates.AddCompanyCertificate("0105500000001", new[] { File("scans/cert2.cer") }, default)).Data)).FileName);
        // .cer files go to the "cer" folder instead of "pp20".
        Assert.True(System.IO.File.Exists(Path.Combine(fixture.Configuration["StorageSettings:RootPath"], "CompanyCert", "0105500000001", "cer", "cert2.cer")));
    }

    [Fact]
    public async Task D30_customer_summary_grid_and_lookups_by_tax_id()
    {
        await Seed(new Customer { TaxId = "0105000000001", CompanyCode = "GO00661", CustomerName = "Alpha", DateCreated = DateTime.Today.AddDays(-2) },
            new Customer { TaxId = "0105000000001" + "00001", CompanyCode = "GO00661", CustomerName = "Alpha branch", DateCreated = DateTime.Today.AddDays(-1) },
            new Customer { TaxId = "0205000000002", CompanyCode = "GO00661", CustomerName = "Beta", DateCreated = DateTime.Today },
            new Customer { TaxId = "0305000000003", CompanyCode = "GO00662", CustomerName = "Other", DateCreated = DateTime.Today });
        await using var scope = Scope();
        var customers = Get<ICustomerService>(scope);

        // Asks for page 0, with a page size of 2, of GO00661's customers.
        var page = Assert.IsType<MuiDataGridResponse<Customer>>((await customers.GetCustomerSummaries("GO00661", new MuiDataGridQueryOption { Page = 0, PageSize = 2 })).Data);
        // Count is the total of matching rows (3), not the page size.
        Assert.Equal(3, page.Count);
        // Newest DateCreated comes first: Beta (today), then Alpha branch (yesterday); Other
        // belongs to another company and is left out.
        Assert.Equal(new[] { "Beta", "Alpha branch" }, page.Result.Select(c => c.CustomerName));
        // "0105" is a prefix that both Alpha rows match, and the 13-digit "Alpha" row is the one
        // returned.
        Assert.Equal("Alpha", Assert.IsType<Customer>((await customers.GetCustomerByTaxId("0105", "GO00661")).Data).CustomerName);
        Assert.Equal("Beta", Assert.IsType<Customer>((await customers.GetByTaxId("0205000000002", "GO00661")).Data).CustomerName);

        // An empty company code is refused with MissingParameters.
        Assert.Equal(Status.MissingParameters, (await customers.GetCustomerSummaries("", new MuiDataGridQueryOption())).status.Code);
        // Lookups are scoped by company, so a tax id belonging to GO00662 is not found under
        // GO00661.
        Assert.Equal(Status.DocumentNotFinds, (await customers.GetByTaxId("0305000000003", "GO00661")).status.Code);
    }

    [Fact]
    public async Task D31_line_addresses_are_kept_per_user_and_a_guest_is_linked_to_its_line_user()
    {
        await using var scope = Scope();
        var service = Get<ILineLiffAddressService>(scope);
        LineLiffAddress Address(string user, string name) => new() { LineUserId = user, CustomerName = name, Address1 = "1 Road", PostCode = "81000" };

        // A user's first address is made the default.
        var first = (LineLiffAddress)(await service.AddLineUserAddressAsync(Address("U-line-1", "Home"))).Data;
        var second = (LineLiffAddress)(await service.AddLineUserAddressAsync(Address("U-line-1", "Office"))).Data;
        Assert.True(first.IsDefault);
        // Every new address is given a GuestGuId.
        Assert.NotEqual(Guid.Empty, second.GuestGuId.Value);

        // Makes the second address the default and renames it; the list then shows the default
        // first.
        second.IsDefault = true;
        second.CustomerName = "Office 2";
        Assert.True(await service.UpdateLineUserAddressAsync(second));
        var list = await service.GetAddressByLineUserIdAsync("U-line-1");
        Assert.Equal(new[] { "Office 2", "Home" }, list.Select(a => a.CustomerName));
        Assert.Equal("Home", (await service.GetAddressByAddressIdAsync("U-line-1", first.AddressId)).CustomerName);

        // After the default is deleted, the remaining address is the default.
        Assert.True(await service.DeleteLineAddressByKeyAsync("U-line-1", second.AddressId));
        Assert.True(Assert.Single(await service.GetAddressByLineUserIdAsync("U-line-1")).IsDefault);

        // An address with no LineUserId belongs to a guest, known only by its GuestGuId.
        var guest = (LineLiffAddress)(await service.AddLineUserAddressAsync(Address(null, "Guest"))).Data;
        // A job request linked to the guest through the GuestGuId string in its LineUserId.
        await Seed(new JobTaskRequests { JobTaskRequestId = Guid.NewGuid(), CompanyCode = "GO00671", LineUserId = guest.GuestGuId.ToString(), DateRequest = DateTime.Today, DateCreated = DateTime.Today });
        // Linking moves both the guest's address and that job request over to "U-line-2".
        Assert.True(await service.UpdateLineUserIdByGuestGuIdAsync("U-line-2", guest.GuestGuId.Value));
        Assert.Equal("Guest", Assert.Single(await service.GetAddressByLineUserIdAsync("U-line-2")).CustomerName);
        Assert.True(await Get<ValdaRiaDbContext>(scope).JobTaskRequests.AnyAsync(r => r.LineUserId == "U-line-2"));

        // An empty user id gives null, not an empty list.
        Assert.Null(await service.GetAddressByLineUserIdAsync(""));
        // An address without an AddressId matches nothing, so the update returns false.
        Assert.False(await service.UpdateLineUserAddressAsync(Address("U-line-1", "no id")));
        // Guid.Empty is refused.
        Assert.False(await service.UpdateLineUserIdByGuestGuIdAsync("U-line-2", Guid.Empty));
    }

    [Fact]
    public async Task D32_api_keys_are_issued_up_to_three_hashed_validated_listed_and_deactivated()
    {
        await using var scope = Scope();
        var keys = Get<IApiKeyService>(scope);
        var issued = new List<string>();
        // Each call returns the plain key string.
        for (var i = 0; i < 3; i++) issued.Add(Assert.IsType<string>((await keys.GenerateApiKeyAsync("GO00681", "key" + i, "u681")).Data));
        // A fourth active key for the company is refused.
        Assert.Equal(Status.GenerateTokenLimit, (await keys.GenerateApiKeyAsync("GO00681", "key4", "u681")).status.Code);
        // Only hashes are stored: no HashedKey equals any plain key.
        Assert.False(await Get<ValdaRiaDbContext>(scope).ApiKeys.AnyAsync(k => issued.Contains(k.HashedKey)));

        // Validation and lookup both take the plain key.
        Assert.Equal(true, (await keys.ValidateApiKeyAsync(issued[1])).Data);
        var key = await keys.GetApiKeyByTokenAsync(issued[1]);
        Assert.Equal(("GO00681", "key1"), (key.CompanyCode, key.TokenName));
        Assert.Equal(3, Assert.IsType<List<ApiKey>>((await keys.GetAllActiveApiKeys("GO00681")).Data).Count);

        // Deactivating one key returns 1 as Data.
        Assert.Equal(1, (await keys.InActiveApiKey(key.ApiKeyId)).Data);
        Assert.Equal(Status.ApiKeyInvalid, (await keys.ValidateApiKeyAsync(issued[1])).status.Code);
        // A key that is already inactive cannot be deactivated again.
        Assert.Equal(Status.InActiveApiKeyFail, (await keys.InActiveApiKey(key.ApiKeyId)).status.Code);
        // The limit counts active keys only, so with one deactivated a new key can be issued.
        Assert.IsType<string>((await keys.GenerateApiKeyAsync("GO00681", "key5", "u681")).Data);
        // A company with no keys gives ApiKeyInvalid instead of an empty list.
        Assert.Equal(Status.ApiKeyInvalid, (await keys.GetAllActiveApiKeys("GO00682")).status.Code);
    }

    [Fact]
    public async Task D33_to_D35_version_background_endpoint_and_languages()
    {
        await using (var scope = Scope())
        {
            var versions = Get<IVersionService>(scope);
            // UpdateVersion returns the version it stored.
            Assert.Equal("1.0.0", (await versions.UpdateVersion("1.0.0")).version);
            Assert.Equal("1.0.0", (await versions.GetVersion()).version);
            // Changes the row directly through the context, bypassing the service.
            var db = Get<ValdaRiaDbContext>(scope);
            (await db.Versions.SingleAsync()).VersionNumber = "9.9.9";
            await db.SaveChangesAsync();
            Assert.Equal("1.0.0", (await versions.GetVersion()).version);   // cached
            // UpdateVersion refreshes the cached value, so the next read sees 1.1.0.
            await versions.UpdateVersion("1.1.0");
            Assert.Equal("1.1.0", (await versions.GetVersion()).version);

            // The shipped rows: the stand-in server's background jobs and the two languages.
            Assert.Equal("http://127.0.0.1:5080/backgroundjobs", await Get<IConfigurationService>(scope).GetBackgroundServiceApiEndpointAsync());
            // Exactly two languages, in this order.
            Assert.Equal(new[] { "en-GB", "th-TH" }, (await Get<ILanguageService>(scope).GetLanguages()).Select(l => l.UniqueCode));
        }
    }

    [Fact]
    public async Task D36_product_text_values_per_product_or_per_group()
    {
        // All products share template "T1" and are active; only company, code and group differ.
        Product P(string company, string code, string group) => new() { CompanyCode = company, ProductCode = code, TemplateNo = "T1", ProductName = "Name " + code, ProductGroupName = group, IsActive = true };
        // Only GO00692 has IsOnlyOneInvoiceConvert.
        await Seed(Company("GO00691"), Company("GO00692", features: EnabledFeatures.IsOnlyOneInvoiceConvert),
            P("GO00691", "P1", "A"), P("GO00691", "P2", "A"),
            P("GO00692", "Q1", "A"), P("GO00692", "Q2", "B"), P("GO00692", "Q3", "A"));
        await using var scope = Scope();
        var products = Get<IProductService>(scope);

        // Without the flag there is one entry per product: its name as text, its code as value.
        Assert.Equal(new[] { ("Name P1", "P1"), ("Name P2", "P2") }, (await products.GetProductTextValuesAsync("GO00691")).Select(t => (t.Text, t.Value)).OrderBy(t => t.Value));
        // With the flag there is one entry per ProductGroupName, whose value joins the group's
        // product codes with commas: Q1,Q3 for group A.
        Assert.Equal(new[] { ("A", "Q1,Q3"), ("B", "Q2") }, (await products.GetProductTextValuesAsync("GO00692")).Select(t => (t.Text, t.Value)).OrderBy(t => t.Text));
        // An unknown company gives an empty list.
        Assert.Empty(await products.GetProductTextValuesAsync("NOPE9"));
    }
}
