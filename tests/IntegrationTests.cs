/*
 * Runs the application's services against the external platforms that StandInServer.State answers
 * for, and checks both return values and the side effects left in shared state. Each test seeds
 * that state or SolrabexCoreState.Instance, resolves the service under test from a new scope of
 * the shared ValdaRiaFixture, calls it, and then inspects recorded requests, tokens, webhook
 * subscriptions, stored settings or bus messages. Logging is checked by swapping
 * ExceptionlessClient.Logger and Console.Out for the length of a call and restoring them
 * afterwards. Both state objects live across tests, so a test that counts anything either resets
 * first or measures a before/after difference.
 */
using System.Security.Cryptography;
using System.Text;
using AutoMapper;
using EventBus.RabbitMQ;
using Exceptionless;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using valdaRia.Core.Domain.Core.Dtos;
using valdaRia.Core.Domain.Helpers;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Interfaces;
using valdaRia.Domain.Core.Models;
using valdaRia.Stubs.Services.Delivery;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

/// <summary>
/// xUnit builds one ValdaRiaFixture for every test in this class and passes it to the primary
/// constructor. Tests in one class run one after another, so the static state they share is not
/// touched by two of them at once.
/// </summary>
public class IntegrationTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// The same object is used by every test, and nothing in this class clears it. Shops, sellers,
    /// companies, clients and the API key set by one test therefore remain for the tests that run
    /// after it.
    /// </summary>
    private static StandInState State => StandInServer.State;

    /// <summary>
    /// GetRequiredService throws if the service is not registered rather than returning null.
    /// Services resolved here are disposed with the scope, so they must not be used after the await
    /// using block ends.
    /// </summary>
    private T Get<T>(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Stores an integration setting for the given partner code under "18002", with company "C1"
    /// and one detail created by "user-1". The first Shopee test expects a token renewal to record
    /// its edit under that user id. The return value is passed back to the services as their
    /// setting argument.
    /// </summary>
    private IntegrationSettingViewModel AddSetting(string partner, IntegrationPlatformSettingDto platform)
        => SolrabexCoreState.Instance.AddIntegrationSetting(partner, "18002", new IntegrationSettingViewModel
        {
            CompanyCode = "C1",
            IntegrationDetailSettings = { new IntegrationDetailSettingDto { CreatedBy = "user-1", PlatFormSetting = platform } },
        });

    /// <summary>
    /// Keys HMAC-SHA256 with the UTF-8 bytes of the key and hashes the UTF-8 message, so it can
    /// recompute the signatures the services produce or expect.
    /// </summary>
    private static string Hmac(string key, string message, bool upper = false)
    {
        var hex = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(message)));
        // Convert.ToHexString always yields uppercase hex. For example, the Shopee URL sign is
        // compared in lowercase, the Shopee webhook header is sent in uppercase, and Lazada
        // expects uppercase.
        return upper ? hex : hex.ToLowerInvariant();
    }

    [Fact]
    public async Task F1_shopee_order_detail_and_invoice_info_renew_an_invalid_token_and_retry()
    {
        // Clears stored settings and edits so that the Find(...).Single() and GetEdits().Single()
        // checks below see only what this test adds.
        SolrabexCoreState.Instance.Reset();
        // The partner id and key come from the same configuration section that the test later uses
        // to recompute the URL sign, so the state and that check agree on them.
        var settings = fixture.Configuration.GetSection("ShopeeSettings");
        State.Shopee.PartnerId = settings["PartnerId"];
        State.Shopee.PartnerKey = settings["PartnerKey"];
        State.Shopee.AddShop(7001, "old-access", "refresh-1");
        State.Shopee.AddOrder(7001, new ShopeeOrder { OrderSn = "SO-1", OrderStatus = "COMPLETED", TotalAmount = 107m });
        State.Shopee.AddOrder(7001, new ShopeeOrder { OrderSn = "SO-2", OrderStatus = "COMPLETED", TotalAmount = 214m });
        State.Shopee.SetBuyerInvoiceInfo(7001, new ShopeeBuyerInvoiceInfo { OrderSn = "SO-1", IsRequested = true, InvoiceType = "company", InvoiceDetail = new ShopeeBuyerInvoiceDetail { Name = "Buyer Co", TaxId = "0105550000001" } });
        // After this call the seeded "old-access" token is refused, so the first order call has to
        // renew with "refresh-1" and then retry.
        State.Shopee.ExpireAccessToken(7001);
        AddSetting("400041", new IntegrationPlatformSettingDto { ShopId = 7001, ShopAccessToken = "old-access", ShopRefreshToken = "refresh-1" });

        await using var scope = fixture.Scope();
        var shopee = Get<IShopeeService>(scope);
        // A shop id that has no stored setting yields null rather than throwing.
        Assert.Null(await shopee.GetShopeeIntegrationSettingAsync(9999));
        var setting = await shopee.GetShopeeIntegrationSettingAsync(7001);
        Assert.Equal("C1", setting.CompanyCode);

        // The call is made with the expired token. The assertions that follow show it renewed the
        // token, retried, saved the new pair into the stored setting, and still returned both
        // orders in the order they were requested.
        var detail = await shopee.GetOrderDetailAsync(["SO-1", "SO-2"], "old-access", 7001, setting);

        Assert.Equal(["SO-1", "SO-2"], detail.Response.OrderList.Select(o => o.OrderSn));
        Assert.Equal(214m, detail.Response.OrderList[1].TotalAmount);
        var tokens = State.Shopee.GetTokens(7001).Value;
        Assert.NotEqual("old-access", tokens.AccessToken);
        // Looks up the stored setting by partner code, the field name "ShopId", its value as text,
        // and "18002", the same key under which AddSetting stored it.
        var stored = SolrabexCoreState.Instance.Find("400041", "ShopId", "7001", "18002").Single().IntegrationDetailSettings.Single().PlatFormSetting;
        Assert.Equal(tokens.AccessToken, stored.ShopAccessToken);
        Assert.Equal(tokens.RefreshToken, stored.ShopRefreshToken);
        Assert.Equal("user-1", SolrabexCoreState.Instance.GetEdits().Single().UserId);

        // Uses the renewed token. One entry comes back per requested order, in request order. SO-1
        // has invoice info, SO-2 has none and so is not requested, and SO-X is unknown and carries
        // "error_not_found".
        var invoices = await shopee.GetBuyerInvoiceInfo(["SO-1", "SO-2", "SO-X"], tokens.AccessToken, 7001, setting);
        var list = invoices.Response.InvoiceInfoList;
        Assert.True(list[0].IsRequested);
        Assert.Equal("0105550000001", list[0].InvoiceDetail.TaxId);
        Assert.False(list[1].IsRequested);
        Assert.Equal("error_not_found", list[2].Error);

        // Signed URLs: the partner sign covers partner id, path and timestamp.
        var url = shopee.GenUrl("/api/v2/shop/get_shop_info", [new("extra", "a b")]);
        // ParseQueryString URL-decodes the values, so "a b" reads back unchanged however the
        // service encoded the space.
        var query = System.Web.HttpUtility.ParseQueryString(url[(url.IndexOf('?') + 1)..]);
        Assert.StartsWith("/api/v2/shop/get_shop_info?", url);
        // The timestamp is read back from the URL itself, so the test does not depend on the
        // clock. The default lowercase hex shows that the service signs in lowercase.
        Assert.Equal(Hmac(settings["PartnerKey"], settings["PartnerId"] + "/api/v2/shop/get_shop_info" + query["timestamp"]), query["sign"]);
        Assert.Equal("a b", query["extra"]);

        // Webhook signature: HMAC of "WebhookUrl|body" with the push key; a missing header throws.
        var body = "{\"code\":3,\"shop_id\":7001}";
        var request = new DefaultHttpContext().Request;
        // The expected header is the uppercase hex HMAC of WebhookUrl, "|" and the body. Adding
        // one trailing space to the body changes the digest, so the second check must fail.
        request.Headers.Authorization = Hmac(settings["PushPartnerKey"], settings["WebhookUrl"] + "|" + body).ToUpperInvariant();
        Assert.True(shopee.VerifySignature(request, body));
        Assert.False(shopee.VerifySignature(request, body + " "));
        Assert.Throws<InvalidOperationException>(() => shopee.VerifySignature(new DefaultHttpContext().Request, body));
    }

    [Fact]
    public async Task F1_shopee_answers_null_when_the_token_cannot_be_renewed_or_the_order_list_is_empty()
    {
        SolrabexCoreState.Instance.Reset();
        State.Shopee.AddShop(7002, "access-2", "refresh-2");
        // The stored refresh token does not match the one held for shop 7002, so every renewal
        // attempt is refused.
        var setting = AddSetting("400041", new IntegrationPlatformSettingDto { ShopId = 7002, ShopAccessToken = "wrong", ShopRefreshToken = "not-the-refresh-token" });

        await using var scope = fixture.Scope();
        var shopee = Get<IShopeeService>(scope);
        // State.Requests collects requests from all tests, so the renewals are counted as a
        // difference from the value taken just before the call.
        int Renewals() => State.Requests.Count(r => r.Path == "/api/v2/auth/access_token/get");
        var before = Renewals();
        Assert.Null(await shopee.GetOrderDetailAsync(["SO-9"], "wrong", 7002, setting));
        Assert.Equal(4, Renewals() - before); // maxTryCount (3) + 1 renewals, then it gives up
        // The failed renewals leave the issued token pair unchanged, and no edit is recorded
        // because no new token was stored.
        Assert.Equal("access-2", State.Shopee.GetTokens(7002).Value.AccessToken);
        Assert.Empty(SolrabexCoreState.Instance.GetEdits());
        // An empty order list also gives null, this time with a valid token.
        Assert.Null(await shopee.GetOrderDetailAsync([], "access-2", 7002, setting));
    }

    // What the calls write to the external log (Exceptionless) and to the console.
    private static async Task<string> Logged(Func<Task> calls)
    {
        // Keeps the current logger and console writer so the finally block can put them back.
        var (logger, previous, console, output) = (new ListLogger(), ExceptionlessClient.Logger, Console.Out, new StringWriter());
        ExceptionlessClient.Logger = logger;
        Console.SetOut(output);
        // The restore runs in finally because the calls contain assertions. A failing assertion
        // would otherwise leave later tests logging into this ListLogger and writing to a
        // discarded StringWriter.
        try { await calls(); }
        finally { ExceptionlessClient.Logger = previous; Console.SetOut(console); }
        // Joins the captured log lines and then appends the console text, giving one string that
        // callers search with Contains and DoesNotContain.
        return string.Join("\n", logger.Lines) + output;
    }

    [Fact]
    public async Task F2_lazada_setting_order_items_transactions_vouchers_signature_and_token_renewal()
    {
        SolrabexCoreState.Instance.Reset();
        var settings = fixture.Configuration.GetSection("LazadaSettings");
        State.Lazada.AppKey = settings["AppKey"];
        State.Lazada.AppSecret = settings["AppSecret"];
        State.Lazada.AddSeller("S-100", "laz-old", "laz-refresh", "seller@example.com");
        // The seller's token is refused from now on. Unlike Shopee, GetOrder below does not renew
        // it by itself.
        State.Lazada.ExpireAccessToken("S-100");
        State.Lazada.AddOrder("S-100", new LazadaOrder { OrderId = 501, OrderNumber = 501, Price = 1070m, CustomerFirstName = "Somchai" });
        State.Lazada.AddOrderItem("S-100", new LazadaOrderItem { OrderItemId = 1, OrderId = 501, Name = "Pen", PaidPrice = 70m });
        State.Lazada.AddOrderItem("S-100", new LazadaOrderItem { OrderItemId = 2, OrderId = 501, Name = "Book", PaidPrice = 1000m });
        // Today's date is taken in UTC+7. The two transactions dated today fall in the window the
        // service queries, while the one dated 2000-01-01 does not, and the later assertion
        // expects only the two.
        var today = DateTime.UtcNow.AddHours(7).ToString("yyyy-MM-dd");
        State.Lazada.AddTransaction("S-100", new LazadaTransactionDetail { OrderNo = "501", TransactionDate = today, FeeName = "Item Price Credit", Amount = 1070m });
        State.Lazada.AddTransaction("S-100", new LazadaTransactionDetail { OrderNo = "501", TransactionDate = today, FeeName = "Commission", Amount = -53.5m });
        State.Lazada.AddTransaction("S-100", new LazadaTransactionDetail { OrderNo = "501", TransactionDate = "2000-01-01", FeeName = "Too old", Amount = 1m });
        // Adds three vouchers, V1 to V3. With both paging numbers set to 2, the second page holds
        // only V3: Current 2, Total 3.
        for (var i = 1; i <= 3; i++)
        {
            State.Lazada.AddVoucher("S-100", "COLLECTIBLE_VOUCHER", new LazadaSellerVoucher { Id = i, VoucherName = "V" + i });
        }
        AddSetting("400046", new IntegrationPlatformSettingDto { SellerId = "S-100", AccessToken = "laz-old", RefreshToken = "laz-refresh" });

        await using var scope = fixture.Scope();
        var lazada = Get<ILazadaService>(scope);
        Assert.Null(await lazada.GetLazadaIntegrationSettingAsync("S-404"));
        var detail = (await lazada.GetLazadaIntegrationSettingAsync("S-100")).IntegrationDetailSettings.Single();
        // An expired token yields null. The captured log must name the platform error but must not
        // contain the token itself.
        var log = await Logged(async () => Assert.Null(await lazada.GetOrder("501", "S-100", "laz-old")));
        Assert.Contains("IllegalAccessToken", log);
        Assert.DoesNotContain("laz-old", log); // no token in the logs

        // An explicit renewal returns the new tokens and also writes them into the stored setting,
        // which the re-read below confirms.
        var renewed = await lazada.RefreshAccessTokenAsync(detail.PlatFormSetting.RefreshToken, detail);
        var tokens = State.Lazada.GetTokens("S-100").Value;
        Assert.Equal(tokens.AccessToken, renewed.AccessToken);
        var stored = (await lazada.GetLazadaIntegrationSettingAsync("S-100")).IntegrationDetailSettings.Single().PlatFormSetting;
        Assert.Equal((tokens.AccessToken, tokens.RefreshToken), (stored.AccessToken, stored.RefreshToken));

        Assert.Equal(1070m, (await lazada.GetOrder("501", "S-100", tokens.AccessToken)).Price);
        // Order 999 does not exist, and this gives null just as a refused token does.
        Assert.Null(await lazada.GetOrder("999", "S-100", tokens.AccessToken));
        Assert.Equal(["Pen", "Book"], (await lazada.GetOrderItems("501", "S-100", tokens.AccessToken)).Select(i => i.Name));
        Assert.Equal(["Item Price Credit", "Commission"], (await lazada.GetTransacitonDetails("501", tokens.AccessToken)).Select(t => t.FeeName));
        var page = await lazada.GetSellerVoucherList(tokens.AccessToken, "COLLECTIBLE_VOUCHER", 2, 2);
        Assert.Equal((2, 3, "V3"), (page.Current, page.Total, page.DataList.Single().VoucherName));
        // An unknown refresh token yields null. The error code is logged, but the refresh token
        // itself is not.
        log = await Logged(async () => Assert.Null(await lazada.RefreshAccessTokenAsync("unknown-refresh", detail)));
        Assert.Contains("IllegalRefreshToken", log);
        Assert.DoesNotContain("unknown-refresh", log);

        var body = "{\"seller_id\":\"S-100\",\"message_type\":0}";
        // The Lazada signature is the uppercase HMAC of AppKey followed by the body, keyed by
        // AppSecret. The false case differs in both message and letter case, and an empty body is
        // also refused.
        Assert.True(lazada.VerifyWebhookSignature(body, Hmac(settings["AppSecret"], settings["AppKey"] + body, upper: true)));
        Assert.False(lazada.VerifyWebhookSignature(body, Hmac(settings["AppSecret"], body)));
        Assert.False(lazada.VerifyWebhookSignature("", "abc"));
    }

    [Fact]
    public async Task F3_d365_scenarios_are_created_switched_off_and_on_and_deleted_with_their_webhooks()
    {
        State.SignIn.RegisterClient("bc-app", "bc-secret");
        State.BusinessCentral.AddCompany("tenant-1", new D365Company { Id = "co-1", Name = "CRONUS", DisplayName = "Cronus TH" });
        State.BusinessCentral.AddCompany("tenant-1", new D365Company { Id = "co-2", Name = "FABRIKAM", DisplayName = "Fabrikam" });
        // One scope per call, as one request each.
        async Task<T> Call<T>(Func<ID365IntegrationScenarioService, Task<T>> call)
        {
            await using var scope = fixture.Scope();
            return await call(Get<ID365IntegrationScenarioService>(scope));
        }
        // Builds a request with the registered client credentials. Only the company, the profile
        // code and the active flag change between calls.
        D365IntegrationScenarioRequestModel Request(string company, string profile, bool active = true) => new()
        {
            TenantId = "tenant-1", ClientId = "bc-app", ClientSecret = "bc-secret", D365CompanyId = company,
            CompanyProfileCode = profile, InvoiceStatus = "Open", DocumentType = "T02", IsActive = active,
        };

        Assert.Equal(["Cronus TH", "Fabrikam"], (await Call(s => s.GetD365CompanyListAsync("tenant-1", "bc-app", "bc-secret", default))).Select(c => c.DisplayName));
        // A wrong client secret gives null rather than an empty list.
        Assert.Null(await Call(s => s.GetD365CompanyListAsync("tenant-1", "bc-app", "wrong", default)));
        var first = await Call(s => s.AddScenarioAsync("D365CO", Request("co-1", "P-1"), default));
        var second = await Call(s => s.AddScenarioAsync("D365CO", Request("co-2", "P-2"), default));
        // A company id unknown to the tenant returns -1 and stores no scenario; the row list below
        // holds only the first two.
        Assert.Equal(-1, await Call(s => s.AddScenarioAsync("D365CO", Request("co-unknown", "P-3"), default)));

        var rows = await Call(s => s.GetByCompanyCodeAsync("D365CO", default));
        Assert.Equal([first, second], rows.Select(r => r.IntegrationScenarioId));
        var hooks = State.BusinessCentral.Subscriptions;
        // The webhook's ClientState is the encrypted profile code, and EncryptionHelper.Decrypt
        // turns it back into "P-1". The resource path of the second webhook is built from its
        // company id, co-2.
        Assert.Equal("P-1", EncryptionHelper.Decrypt(hooks.Single(h => h.SubscriptionId == rows[0].SubscriptionId).ClientState));
        Assert.Equal("/api/v2.0/companies(co-2)/salesInvoices", hooks.Single(h => h.SubscriptionId == rows[1].SubscriptionId).Resource);

        // Switching one scenario off removes its webhook and clears its SubscriptionId. Switching
        // all of them off then leaves no subscriptions at all.
        Assert.True(await Call(s => s.UpdateScenarioAsync("D365CO", first, Request("co-1", "P-1", active: false), default)));
        Assert.Null((await Call(s => s.GetByCompanyCodeAsync("D365CO", default))).Single(s => s.IntegrationScenarioId == first).SubscriptionId);
        Assert.True(await Call(s => s.UpdateAllScenarioActivationAsync("D365CO", false, default)));
        Assert.Empty(State.BusinessCentral.Subscriptions);
        // Switching all back on gives each row a new subscription, and the ids match the ones the
        // state now holds, in the same order.
        Assert.True(await Call(s => s.UpdateAllScenarioActivationAsync("D365CO", true, default)));
        rows = await Call(s => s.GetByCompanyCodeAsync("D365CO", default));
        Assert.All(rows, r => Assert.True(r.IsActive && r.SubscriptionId != null));
        Assert.Equal(rows.Select(r => r.SubscriptionId), State.BusinessCentral.Subscriptions.Select(h => h.SubscriptionId));

        Assert.False(string.IsNullOrEmpty((await Call(s => s.GetAccessTokenAsync(rows[0], default))).AccessToken));
        // The second delete of the same id returns false because the row is already gone. Only the
        // other scenario's webhook remains.
        Assert.True(await Call(s => s.DeleteScenarioAsync("D365CO", first, default)));
        Assert.False(await Call(s => s.DeleteScenarioAsync("D365CO", first, default)));
        Assert.Equal([rows[1].SubscriptionId], State.BusinessCentral.Subscriptions.Select(h => h.SubscriptionId));
        Assert.Equal([second], (await Call(s => s.GetByCompanyCodeAsync("D365CO", default))).Select(s => s.IntegrationScenarioId));

        // A refused re-subscription leaves the scenario switched off, as its old webhook is gone; no log carries the secret.
        var log = await Logged(async () => Assert.False(await Call(s => s.UpdateScenarioAsync("D365CO", second, Request("co-unknown", "P-2"), default))));
        // Single() holds because only the second scenario is left after the delete above.
        var kept = (await Call(s => s.GetByCompanyCodeAsync("D365CO", default))).Single();
        Assert.Equal((false, null), (kept.IsActive, kept.SubscriptionId));
        // The log from both calls is combined, and the checks apply to that whole text.
        log += await Logged(async () => Assert.True(await Call(s => s.DeleteScenarioAsync("D365CO", second, default))));
        Assert.Contains("Failed to delete after unsubscribe", log);
        Assert.DoesNotContain("bc-secret", log);
    }

    [Fact]
    public async Task F4_flowaccount_cron_settings_for_an_hour_and_a_token()
    {
        // The key comes from configuration so the requests the service sends are accepted. It is
        // changed at the end of this test and left at that new value.
        State.GofiveCore.ApiKey = fixture.Configuration["AppSettings:GofiveCoreIntegrationApiKey"];
        State.GofiveCore.AddFlowAccountSetting(new FlowAccountIntegrationSetting { CompanyCode = "FA1", ClientId = "fa-1", CronHour = 9, IsActive = true });
        State.GofiveCore.AddFlowAccountSetting(new FlowAccountIntegrationSetting { CompanyCode = "FA2", ClientId = "fa-2", CronHour = 9, IsActive = true });
        State.GofiveCore.AddFlowAccountSetting(new FlowAccountIntegrationSetting { CompanyCode = "FA3", ClientId = "fa-3", CronHour = 10, IsActive = true });
        State.SignIn.RegisterClient("fa-1", "fa-secret");

        await using var scope = fixture.Scope();
        var service = Get<IFlowAccountIntegrationService>(scope);
        // Only settings whose CronHour is 9 are returned, in the order they were added. Hour 25
        // matches none and gives an empty list.
        Assert.Equal(["FA1", "FA2"], (await service.GetCronSettingFromCore(9)).Select(s => s.CompanyCode));
        Assert.Empty(await service.GetCronSettingFromCore(25));
        var token = await service.GetAccessToken("fa-1", "fa-secret");
        Assert.Equal("FlowAccount", State.SignIn.Find(token.AccessToken).Issuer);
        // A wrong secret still returns a token object, but its AccessToken is null.
        Assert.Null((await service.GetAccessToken("fa-1", "wrong")).AccessToken);

        State.GofiveCore.ApiKey = "another-key";
        // When the key is refused, the service returns an empty list instead of throwing.
        Assert.Empty(await service.GetCronSettingFromCore(9));
    }

    [Fact]
    public async Task F5_the_d365_and_flowaccount_consumer_events_are_published_on_the_bus()
    {
        var bus = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        var factory = new ConnectionFactory { HostName = bus.HostName, Port = bus.Port, UserName = bus.UserName, Password = bus.Password };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The queue is exclusive to this connection and named after the fixture. It is bound to
        // both routing keys before anything is published, because a message routed before a
        // binding exists never reaches the queue.
        var queue = (await channel.QueueDeclareAsync(fixture.Name + "-f5", exclusive: true)).QueueName;
        await channel.QueueBindAsync(queue, bus.ExchangeName, "D365ConsumerEvent");
        await channel.QueueBindAsync(queue, bus.ExchangeName, "FlowAccountConsumerEvent");

        await using var scope = fixture.Scope();
        var service = Get<IEventConsumerService>(scope);
        Assert.True(await service.ConsumeD365BusinessCentralEvent(new D365EventConsumeModel { SubscriptionId = "sub-1", ChangeType = "created", Resource = "/api/v2.0/companies(co-1)/salesInvoices(1)" }));
        Assert.True(await service.ConsumeFlowAccountEvent(9));
        Assert.True(await service.ConsumeFlowAccountEvent(10));

        var messages = new List<(string Type, JObject Body)>();
        // Polls up to 50 times, waiting 100 ms after each empty read, which is about 5 seconds at
        // most, and stops once three messages have arrived. autoAck removes each message as it is
        // read.
        for (var tries = 0; messages.Count < 3 && tries < 50; tries++)
        {
            var got = await channel.BasicGetAsync(queue, autoAck: true);
            if (got == null) { await Task.Delay(100); continue; }
            messages.Add((got.RoutingKey, JObject.Parse(Encoding.UTF8.GetString(got.Body.ToArray()))));
        }
        Assert.Equal(["D365ConsumerEvent", "FlowAccountConsumerEvent", "FlowAccountConsumerEvent"], messages.Select(m => m.Type));
        Assert.Equal("sub-1", (string)messages[0].Body["Request"]["subscriptionId"]);
        // The D365 message wraps the request under "Request" with camelCase names, and each
        // FlowAccount message carries its hour: here 9, then 10.
        Assert.Equal([9, 10], messages.Skip(1).Select(m => (int)m.Body["Hour"]));
    }

    /// <summary>
    /// Receives the module's camelCase result. The properties match count, total and firstName
    /// through the JSON service's naming.
    /// </summary>
    private class NodeSummary
    {
        public int Count { get; set; }
        public decimal Total { get; set; }
        public string FirstName { get; set; }
    }

    [Fact]
    public async Task F6_a_nodejs_module_runs_with_the_json_service_for_its_arguments_and_result()
    {
        // The folder is named after the fixture. It and the module are written for this run and
        // are not deleted by the test.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), fixture.Name + "-node")).FullName;
        var module = Path.Combine(folder, "summary.js");
        // The export takes a Node-style error-first callback as its first argument, followed by
        // the invocation arguments in order. With the items below, total = 10.5·2 + 100·1 = 121.
        await File.WriteAllTextAsync(module, """
            module.exports = {
              summarize: (callback, items, label) => callback(null, {
                count: items.length,
                total: items.reduce((sum, item) => sum + item.unitPrice * item.qty, 0),
                firstName: label + ':' + items[0].name
              })
            };
            """);

        await using var scope = fixture.Scope();
        var node = Get<INodeServices>(scope);
        // Anonymous objects are serialized with camelCase names, so the script reads name,
        // unitPrice and qty.
        var items = new[] { new { Name = "Pen", UnitPrice = 10.5m, Qty = 2 }, new { Name = "Book", UnitPrice = 100m, Qty = 1 } };
        var summary = await node.InvokeModuleAsync<NodeSummary>(module, "summarize", items, "INV");
        Assert.Equal((2, 121m, "INV:Pen"), (summary.Count, summary.Total, summary.FirstName));
        // Calling an export the module lacks throws. Any exception type is accepted.
        await Assert.ThrowsAnyAsync<Exception>(() => node.InvokeModuleAsync<NodeSummary>(module, "missingExport", items, "INV"));
    }

    [Fact]
    public async Task F7_cache_entries_are_removed_by_key_and_compacted()
    {
        // Both the cache and the service come from the root provider, so they share the same
        // IMemoryCache instance.
        var cache = fixture.Provider.GetRequiredService<IMemoryCache>();
        cache.Set("f7-a", 1, new MemoryCacheEntryOptions { Priority = CacheItemPriority.Low });
        cache.Set("f7-b", 2, new MemoryCacheEntryOptions { Priority = CacheItemPriority.Low });
        cache.Set("f7-keep", 3, new MemoryCacheEntryOptions { Priority = CacheItemPriority.NeverRemove });
        var service = fixture.Provider.GetRequiredService<ICacheManagementService>();

        Assert.True(service.RemoveByKey("f7-a"));
        // RemoveByKey reports true even for a key that is not in the cache.
        Assert.True(service.RemoveByKey("f7-not-there"));
        Assert.False(cache.TryGetValue("f7-a", out _));
        // Compact(1.0) asks MemoryCache to remove every removable entry. Entries with NeverRemove
        // priority are exempt, so f7-keep survives while the low-priority f7-b goes.
        Assert.True(service.Compact(1.0));
        Assert.False(cache.TryGetValue("f7-b", out _));
        Assert.True(cache.TryGetValue("f7-keep", out _));
    }

    /// <summary>
    /// Records each message as the level name, a space and the formatted text, so tests can check
    /// with StartsWith("Information") and Contains. IsEnabled always returns true, so nothing is
    /// filtered out.
    /// </summary>
    private class ListLogger : ILogger
    {
        public List<string> Lines { get; } = new();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => Lines.Add(logLevel + " " + formatter(state, exception));
    }

    [Fact]
    public async Task F8_logging_writes_the_message_with_its_model_and_the_clock_is_in_the_zone()
    {
        var logger = new ListLogger();
        var previous = ExceptionlessClient.Logger;
        ExceptionlessClient.Logger = logger;
        try
        {
            await using var scope = fixture.Scope();
            // An object model and a plain string model both end up in the logged text, one line
            // per call.
            Get<ILoggingService>(scope).Log("Order imported", new { OrderNo = "SO-1", Lines = 2 });
            Get<ILoggingService>(scope).Log("Order skipped", "SO-2");
        }
        finally
        {
            ExceptionlessClient.Logger = previous;
        }
        Assert.Equal(2, logger.Lines.Count);
        Assert.StartsWith("Information", logger.Lines[0]);
        Assert.Contains("Order imported", logger.Lines[0]);
        Assert.Contains("SO-1", logger.Lines[0]);
        Assert.Contains("SO-2", logger.Lines[1]);

        var clock = fixture.Provider.GetRequiredService<IDateTimeService>();
        var utc = DateTime.UtcNow;
        // Both clock values are checked within ±5 seconds. Now must match the Asia/Bangkok time,
        // while NowUtc must match UTC.
        Assert.InRange(clock.NowUtc, utc.AddSeconds(-5), utc.AddSeconds(5));
        var bangkok = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("Asia/Bangkok"));
        Assert.InRange(clock.Now, bangkok.AddSeconds(-5), bangkok.AddSeconds(5));
    }

    [Fact]
    public async Task F9_the_merged_profile_maps_a_stored_user_a_company_and_a_subscription()
    {
        await using var scope = fixture.Scope();
        var db = Get<ValdaRiaDbContext>(scope);
        var company = new Company { CompanyCode = "MAPCO", CompanyName = "Map Co", DayOfKeepFile = 30, DayOfRecordDisplay = 90, IsAutoSendMail = true, IsDocOne = true, EmailAlert = "alert@map.co", DateCreated = DateTime.Now };
        db.Set<Company>().Add(company);
        db.Set<User>().AddRange(
            new User { UserId = "map-u1", CompanyCode = "MAPCO", DisplayName = "Ann", DateCreated = DateTime.Now },
            new User { UserId = "map-u2", DisplayName = "No Company", DateCreated = DateTime.Now });
        db.Set<Subscription>().Add(new Subscription
        {
            CompanyCode = "MAPCO", PlanCode = "PRO", SmsCoin = 5m, DateCreated = DateTime.Now,
            SubscriptionDetails = { new SubscriptionDetail { SubscriptionDetailId = 41, CoinVolumeJson = "[{\"StartQty\":1,\"EndQty\":100,\"Coin\":1.5}]", DateCreated = new DateTime(2024, 1, 2) } },
        });
        // The data is saved and then the tracker is cleared, so the queries below load fresh
        // entities rather than returning the tracked instances added above.
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        var mapper = Get<IMapper>(scope);
        // Compiling every mapping up front makes a broken map in the profile fail here, not
        // partway through the assertions.
        mapper.ConfigurationProvider.CompileMappings();

        var users = await db.Set<User>().Include(u => u.CompanyCodeNavigation).OrderBy(u => u.UserId).ToListAsync();
        var views = mapper.Map<List<UserInfoViewModel>>(users);
        // DayOfEmailReDelivery is 3 although the company sets no such field, so the value comes
        // from the mapping. A user without a company maps to a null CompanyName.
        Assert.Equal(("Map Co", 30, 90, true, true, "alert@map.co", 3), (views[0].CompanyName, views[0].DayOfKeepFile, views[0].DayOfRecordDisplay, views[0].IsAutoSendMail, views[0].IsDocOne, views[0].EmailAlert, views[0].DayOfEmailReDelivery));
        Assert.Null(views[1].CompanyName);

        var fromCompany = mapper.Map<UserInfoViewModel>(company);
        Assert.Equal(("MAPCO", "Map Co", 30), (fromCompany.CompanyCode, fromCompany.CompanyName, fromCompany.DayOfKeepFile));
        // Mapping a company onto an existing user sets the user's navigation to that same company
        // instance, and mapping that user then carries the company's name.
        var linked = mapper.Map(company, new User { UserId = "map-u3" });
        Assert.Same(company, linked.CompanyCodeNavigation);
        Assert.Equal("Map Co", mapper.Map<UserInfoViewModel>(linked).CompanyName);

        var stored = await db.Set<Subscription>().Include(s => s.SubscriptionDetails).SingleAsync(s => s.CompanyCode == "MAPCO");
        var dto = mapper.Map<SubscriptionDto>(stored);
        // The detail DTO carries the parent's subscription id, and the reverse map makes it the detail's id.
        Assert.Equal((stored.SubscriptionId, 5m, new DateTime(2024, 1, 2)), (dto.SubscriptionDetails.SubscriptionId, dto.SubscriptionDetails.SmsCoin, dto.SubscriptionDetails.DateCreated));
        Assert.Equal(1.5m, dto.SubscriptionDetails.CoinVolume.Single().Coin);
        var back = mapper.Map<Subscription>(dto);
        // CreditBalance comes back as 0 because the DTO carries no value for it.
        Assert.Equal(("MAPCO", 5m, 0m), (back.CompanyCode, back.SmsCoin, back.CreditBalance));
        Assert.Equal(stored.SubscriptionId, back.SubscriptionDetails.Single().SubscriptionDetailId);
        Assert.Contains("\"Coin\":1.5", back.SubscriptionDetails.Single().CoinVolumeJson);
        // A DTO without details maps back to a subscription with no detail rows and an SmsCoin of
        // 0.
        var bare = mapper.Map<Subscription>(new SubscriptionDto { CompanyCode = "MAPCO" });
        Assert.Equal(0m, bare.SmsCoin);
        Assert.Empty(bare.SubscriptionDetails);

        // GenerateDocumentMappingProfile: a request-log row is always a success and takes the group from the context.
        var log = mapper.Map<RequestLogDetail>(new JobTaskDetail { EtaxNo = "E1", DocumentNo = "INV-1" },
            o => { o.Items["Document"] = null; o.Items["DeliveryInfo"] = null; o.Items["GroupId"] = "G-1"; });
        Assert.Equal(("E1", "INV-1", "G-1", true, null), (log.EtaxNo, log.DocumentNo, log.GroupId, log.IsSuccess, log.RawData));
    }

    private class NamedFields
    {
        [Newtonsoft.Json.JsonProperty("Tax_ID")]
        public string TaxId { get; set; }
        public string BuyerName { get; set; }
    }

    [Fact]
    public async Task Rules_json_names_for_node_blank_d365_credentials_and_unknown_lazada_order()
    {
        // NodeJsonService: camelCase names, but JsonProperty names keep their spelling (both ways).
        var json = fixture.Provider.GetRequiredService<Jering.Javascript.NodeJS.IJsonService>();
        // The stream is rewound after serializing so that the deserializer reads the same bytes
        // from the start.
        using var stream = new MemoryStream();
        await json.SerializeAsync(stream, new NamedFields { TaxId = "0105", BuyerName = "Ann" });
        Assert.Equal("{\"Tax_ID\":\"0105\",\"buyerName\":\"Ann\"}", Encoding.UTF8.GetString(stream.ToArray()));
        stream.Position = 0;
        Assert.Equal("0105", (await json.DeserializeAsync<NamedFields>(stream)).TaxId);

        // D365: blank credentials give no token and no scenario, without calling Microsoft login.
        await using var scope = fixture.Scope();
        var d365 = Get<ID365IntegrationScenarioService>(scope);
        // Counts the sign-in requests before the calls. An unchanged count afterwards shows that
        // blank credentials stop each call before any sign-in request is made.
        var logins = State.Requests.Count(r => r.Path.StartsWith("/microsoftlogin/"));
        // A ClientId made only of whitespace counts as blank, the same as an empty TenantId or
        // ClientId does in the two calls that follow.
        Assert.Null(await d365.GetAccessTokenAsync(new D365IntegrationScenario { TenantId = "tenant-1", ClientId = " ", ClientSecret = "s" }, default));
        Assert.Equal(-1, await d365.AddScenarioAsync("D365CO", new D365IntegrationScenarioRequestModel { TenantId = "", ClientId = "c", ClientSecret = "s", D365CompanyId = "co-1" }, default));
        Assert.Null(await d365.GetD365CompanyListAsync("tenant-1", "", "s", default));
        Assert.Equal(logins, State.Requests.Count(r => r.Path.StartsWith("/microsoftlogin/")));

        // Lazada: an error code without data is null; a refused token is null too.
        State.Lazada.AddSeller("S-200", "laz-200", "laz-r-200");
        var lazada = Get<ILazadaService>(scope);
        // Order "404" has no data, so the items call returns null.
        Assert.Null(await lazada.GetOrderItems("404", "S-200", "laz-200"));
        Assert.Null(await lazada.GetTransacitonDetails("404", "not-a-token"));
        // With a valid token and no matching transactions, the result is an empty list rather than
        // null, unlike the refused token just above.
        Assert.Empty(await lazada.GetTransacitonDetails("404", "laz-200"));
    }
}
