using System.Security.Claims;
using System.Text;
using EventBus.RabbitMQ;
using Gofive.RabbitMail.Client.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using valdaRia.Core.Domain.DTOs;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

// Invoice requests from LINE, document mail, callbacks, cancellation, the document grid and the
// timeline (jobs B14–B24), through the services as the start composes them.
public class RequestAndDocumentTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// Captured once, when the type is first used, so every seeded date and every timeline minute
    /// offset in all tests shares one local-time base.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;
    /// <summary>
    /// Shared by Doc and Request as the buyer id. B19 seeds a Customer with the same TaxId, so that
    /// record matches the documents' buyer.
    /// </summary>
    private const string BuyerTaxNo = "1234567890123";

    [Fact]
    public async Task B14_line_customer_requests_an_invoice_and_the_company_is_mailed()
    {
        // await using disposes the scope, and the scoped services resolved from it, when the test
        // ends, even when an assertion throws.
        await using var scope = fixture.Scope();
        // The context comes from the same scope as the services, so the reads below see the rows
        // the service wrote within that scope.
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "RQ14", "1000000000014", "a1@rq14.test, a2@rq14.test");

        // The request carries code RQ140000, which is neither the tenant code nor the profile code
        // (RQ140001). The assertion expects the result under the tenant code RQ14.
        var result = await sp.GetRequiredService<IJobTaskRequestsService>().AddJobRequest(Request("RQ140000", "line-14", "liff-14", "R14-1"));

        Assert.Equal("RQ14", result.CompanyCode);
        var stored = await db.JobTaskRequests.SingleAsync(r => r.CompanyCode == "RQ14");
        // A new request is stored with status 1008. The buyer name is copied from the address's
        // CustomerName, and the LINE user id is kept as given.
        Assert.Equal((1008, "Buyer R14-1", "line-14"), (stored.StatusId, stored.BuyerName, stored.LineUserId));
        var detail = await db.JobTaskDetailRequests.SingleAsync(d => d.JobTaskRequestId == stored.JobTaskRequestId);
        // Details is a JSON string. Here, with no address tables seeded, it keeps the district
        // name as sent and carries no ProvinceCode key.
        Assert.Equal("เขตพระนคร", (string)JObject.Parse(detail.Details)["DistrictName"]);
        Assert.Null(JObject.Parse(detail.Details)["ProvinceCode"]);
        foreach (var address in new[] { "a1@rq14.test", "a2@rq14.test" })
        {
            // Template 136 and the tenant's name ("RQ14 Tenant", not the profile's "RQ14 Seller")
            // are what the alert mail is expected to use.
            var mail = Assert.Single(Mail.MailsTo(address));
            Assert.Equal(136, mail.TemplateId);
            Assert.Equal("RQ14 Tenant", (string)mail.Data["companyName"]);
        }
    }

    [Fact]
    public async Task B15_the_company_sees_its_requests_with_address_codes_and_changes_their_status()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "RQ15", "1000000000015");
        db.Provinces.AddRange(new Province { ProvinceCode = "10", ProvinceName = "กรุงเทพมหานคร" }, new Province { ProvinceCode = "11", ProvinceName = "x" });
        db.Districts.Add(new District { DistrictCode = "1001", DistrictName = "เขตพระนคร", ProvinceCode = "10" });
        db.SubDistricts.AddRange(new SubDistrict { SubDistrictCode = "100101", SubDistrictName = "พระบรมมหาราชวัง", DistrictCode = "1001" }, new SubDistrict { SubDistrictCode = "100102", SubDistrictName = "x", DistrictCode = "1001" });
        await db.SaveChangesAsync();
        var service = sp.GetRequiredService<IJobTaskRequestsService>();
        var first = await service.AddJobRequest(Request("RQ150000", "line-15", "liff-15", "R15-1"));
        // The second request names a district that has no row, to test a partly resolved address.
        var unknownDistrict = Request("RQ150000", "line-15", "liff-15", "R15-2");
        unknownDistrict.Address.DistrictName = "No such district";
        var second = await service.AddJobRequest(unknownDistrict);

        // Data is typed loosely and is cast to the grid response. Both requests of RQ15 are
        // counted.
        var summaries = (MuiDataGridResponse<JobTaskRequestDto>)(await service.GetJobRequestSummaries("RQ15", new MuiDataGridQueryOption())).Data;
        Assert.Equal(2, summaries.Count);
        // An empty company code comes back as a BAD_REQUEST status on the result rather than as an
        // exception.
        Assert.Equal(HttpStatusCode.BAD_REQUEST, (await service.GetJobRequestSummaries("", new MuiDataGridQueryOption())).status.Code);
        Assert.Equal(2, (await service.GetCountJobRequest("RQ15")).Data);
        Assert.Equal("R15-1", (await service.GetJobRequestByRequestId(first.JobTaskRequestId)).DocumentNo);
        // An unknown id yields null, not an exception.
        Assert.Null(await service.GetJobRequestByRequestId(Guid.Empty));

        // default passes an empty cancellation token.
        var info = await service.GetRequestInfo(first.JobTaskRequestId, default);
        Assert.Equal(("R15-1", "10", "1001", "100101"), (info.DocumentNo, info.Address.ProvinceCode, info.Address.DistrictCode, info.Address.SubdistrictCode));
        var partial = await service.GetRequestInfo(second.JobTaskRequestId, default);
        // Only the province resolves. The subdistrict name exists under district 1001, yet its
        // code comes back null as well, so no subdistrict code is resolved without a district.
        Assert.Equal(("10", null, null), (partial.Address.ProvinceCode, partial.Address.DistrictCode, partial.Address.SubdistrictCode));
        Assert.Null(await service.GetRequestInfo(Guid.NewGuid(), default));

        // The DTO returned by AddJobRequest is passed back in. The Complete value is stored as
        // 9999.
        var updated = await service.UpdateJobRequestStatus((int)JobRequestStatus.Complete, first);
        Assert.Equal(9999, updated.StatusId);
        // The count drops from 2 to 1 after completion, so it leaves out the completed request.
        Assert.Equal(1, (await service.GetCountJobRequest("RQ15")).Data);
    }

    [Fact]
    public async Task B16_a_line_user_lists_and_deletes_own_new_requests()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "RQ16", "1000000000016");
        var service = sp.GetRequiredService<IJobTaskRequestsService>();
        // Two requests belong to line-16 and liff-16. A third request belongs to another LINE user
        // and liff, and is used to show that deletion stays within one liff.
        await service.AddJobRequest(Request("RQ160000", "line-16", "liff-16", "R16-1"));
        var done = await service.AddJobRequest(Request("RQ160000", "line-16", "liff-16", "R16-2"));
        await service.AddJobRequest(Request("RQ160000", "line-16b", "liff-16b", "R16-3"));
        // R16-2 is moved to 9999, which makes it the done request that deletion must keep.
        await service.UpdateJobRequestStatus(9999, done);

        var own = await service.GetJobTaskByLineUserId("line-16");
        // Listing by LINE user includes R16-2 even though it is done. R16-3 belongs to line-16b
        // and is excluded.
        Assert.Equal(new[] { "R16-1", "R16-2" }, own.Select(r => r.DocumentNo).OrderBy(d => d));

        // A whitespace-only liff id is rejected with false.
        Assert.False(await service.DeleteJobTaskByLiffId(" ", "RQ16"));
        Assert.False(await service.DeleteJobTaskByLiffId("liff-unknown", "RQ16"));
        Assert.True(await service.DeleteJobTaskByLiffId("liff-16", "RQ16"));
        // After deletion only R16-1 is gone. R16-2 is kept because it is done, and R16-3 is kept
        // because it has another liff.
        var left = await db.JobTaskRequests.Where(r => r.CompanyCode == "RQ16").Select(r => r.DocumentNo).OrderBy(d => d).ToListAsync();
        Assert.Equal(new[] { "R16-2", "R16-3" }, left);
        Assert.True(await service.DeleteJobTaskByLiffId("liff-16", "RQ16")); // only a done request is left: kept
    }

    [Fact]
    public async Task B17_a_document_is_mailed_to_each_buyer_address_from_the_bundled_or_the_company_template()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        var profile = await SeedSellerAsync(db, "DC17", "1000000000017");
        var mjmlDoc = Doc("DC17", "E17", "D17-2", "m1@d17.test");
        mjmlDoc.DocumentType = "T02";
        // D17/1 holds a slash and an empty entry between commas. Only b1 and b2 are mailed, and
        // the slash appears percent-encoded in the callback URL.
        await SeedJobAsync(db, "DC17", "E17", Doc("DC17", "E17", "D17/1", "b1@d17.test, ,b2@d17.test"), mjmlDoc);
        var template = new EmailTemplate { CompanyCode = "DC17", TemplateName = "Own", IsActive = true, DateCreated = Now };
        db.EmailTemplates.Add(template);
        // Saving here assigns EmailTemplateId, which the content row below needs as its foreign
        // key.
        await db.SaveChangesAsync();
        // DisplayTemplateId 5 is the value the setting's TemplateId points at. The MJML
        // placeholders are filled per document.
        db.EmailTemplateContents.Add(new EmailTemplateContent
        {
            EmailTemplateId = template.EmailTemplateId, DisplayTemplateId = 5, LanguageCode = "1", Version = 1, IsActive = true, DateCreated = Now,
            MJMLContent = "<mjml><mj-body><mj-section><mj-column><mj-text>Dear {{customerName}}, {{documentType}} {{documentNo}}</mj-text></mj-column></mj-section></mj-body></mjml>"
        });
        // The profile id is stored as a string in this setting.
        db.EmailTemplateSettings.Add(new EmailTemplateSetting { CompanyProfileId = profile.CompanyProfileId.ToString(), CompanyCode = "DC17", DocumentCode = "T02", TemplateId = 5, DateCreated = Now });
        await db.SaveChangesAsync();
        var service = sp.GetRequiredService<IJobTaskDetailService>();
        Assert.True(await service.SendDocumentToBuyer("E17", "D17/1", "en-GB", CancellationToken.None));
        Assert.True(await service.SendDocumentToBuyer("E17", "D17-2", "en-GB", CancellationToken.None));
        // An unknown document number returns false rather than throwing.
        Assert.False(await service.SendDocumentToBuyer("E17", "NO-SUCH-DOC", "en-GB", CancellationToken.None));

        foreach (var address in new[] { "b1@d17.test", "b2@d17.test" })
        {
            var mail = Assert.Single(Mail.MailsTo(address));
            // The subject takes the profile name "DC17 Seller" and English wording for the en-GB
            // language.
            Assert.Equal("DC17 Seller: Download Tax Invoice now.", mail.Subject);
            Assert.Contains("Dear Buyer D17/1", mail.Html);
            Assert.Equal("http://127.0.0.1:5000/v2/emails/E17/D17%2F1/callback", mail.CallbackUrl);
            // The reply-to address is the profile's ReplyEmail, built in SeedSellerAsync from the
            // lowercased code.
            Assert.Equal("reply@dc17.test", mail.ReplyTo);
        }
        var mjmlMail = Assert.Single(Mail.MailsTo("m1@d17.test"));
        // customerName is filled with the document's BuyerName, documentType with the English name
        // for T02, and documentNo with the number.
        Assert.Contains("Dear Buyer D17-2, Invoice/Tax Invoice D17-2", mjmlMail.Html);
        Assert.Null(mjmlMail.CallbackUrl);

        var reports = await db.EmailDeliveryReports.Where(r => r.EtaxNo == "E17").ToListAsync();
        // One report per recipient: two from D17/1 plus one from D17-2 make 3.
        Assert.Equal(3, reports.Count);
        Assert.All(reports, r => Assert.Equal((int)DeliveryStatus.QueuedAtEmailProvider, r.StatusId));
        // After a successful send, the document's email status is 2002.
        Assert.Equal(2002, (await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D17/1")).EmailStatusId);
        var timeline = await db.JobTaskDetailHistories.Where(h => h.EtaxNo == "E17").ToListAsync();
        // Each of the three recipients gets a SendCompleted entry recorded as the System user
        // type.
        Assert.Equal(3, timeline.Count(h => h.EventId == (int)EventHistoryType.SendCompleted && h.CreatedByUserType == (int)UserHistoryType.System));

        // A resend to an explicit address counts a second send on that address's report.
        Assert.True(await service.SendDocumentToBuyer("E17", "D17/1", "b1@d17.test", true, "th-TH"));
        // The resend passes th-TH, so the second mail to b1 has a Thai subject.
        Assert.Contains("ดาวน์โหลด", Mail.MailsTo("b1@d17.test")[1].Subject);
        // Single proves the resend updated b1's existing report rather than adding a row for the
        // same address.
        var resent = await db.EmailDeliveryReports.SingleAsync(r => r.EtaxNo == "E17" && r.EmailAddress == "b1@d17.test");
        Assert.Equal(1, resent.SendCount);
        Assert.Single(await db.JobTaskDetailHistories.Where(h => h.EtaxNo == "E17" && h.EventId == (int)EventHistoryType.ResendCompleted).ToListAsync());

        // A refused resend fails the report of that address alone.
        Mail.ApiKey = "another-key";
        try
        {
            Assert.False(await service.SendDocumentToBuyer("E17", "D17/1", "b1@d17.test", true, "th-TH"));
        }
        finally
        {
            Mail.ApiKey = null;
        }
        // Ordered by address, b1 comes first as Failed after the refused resend, and b2 keeps its
        // queued status.
        var statuses = await db.EmailDeliveryReports.Where(r => r.DocumentNo == "D17/1").OrderBy(r => r.EmailAddress).Select(r => r.StatusId).ToListAsync();
        Assert.Equal(new[] { (int)DeliveryStatus.Failed, (int)DeliveryStatus.QueuedAtEmailProvider }, statuses);
    }

    [Fact]
    public async Task B17_mail_rules_no_auto_mail_refused_send_custom_sender_and_password_hint()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        // The flags set below change the tracked profile. They reach the database through the
        // SaveChangesAsync inside SeedJobAsync on the same context.
        var profile = await SeedSellerAsync(db, "DC27", "1000000000027");
        (profile.IsSendPdfPassword, profile.IsActiveCustomDomain, profile.CustomName, profile.CustomDomain, profile.CustomSenderName) = (true, true, "billing", "custom.test", "DC27 Billing");
        var noAuto = Doc("DC27", "E27", "D27-2", "x@d27.test");
        // No Product row exists for P-NONE, so this document has no product with IsAutoSendMail
        // set. The send returns false and no mail goes out.
        noAuto.ProductCode = "P-NONE";
        await SeedJobAsync(db, "DC27", "E27", Doc("DC27", "E27", "D27-1", "not-an-address"), noAuto, Doc("DC27", "E27", "D27-3", "ok@d27.test"));
        var service = sp.GetRequiredService<IJobTaskDetailService>();

        Assert.False(await service.SendDocumentToBuyer("E27", "D27-2", "en-GB", CancellationToken.None));
        Assert.Empty(Mail.MailsTo("x@d27.test"));

        Mail.ApiKey = "another-key"; // the provider refuses the send
        try
        {
            Assert.False(await service.SendDocumentToBuyer("E27", "D27-1", "en-GB", CancellationToken.None));
        }
        finally
        {
            Mail.ApiKey = null;
        }
        Assert.True(await service.SendDocumentToBuyer("E27", "D27-3", "en-GB", CancellationToken.None)); // custom sender, password hint
        var mail = Assert.Single(Mail.MailsTo("ok@d27.test"));
        // The sender address is built from CustomName and CustomDomain, and the display name from
        // CustomSenderName.
        Assert.Equal(("billing@custom.test", "DC27 Billing"), (mail.FromEmail, mail.FromName));
        // This hint text appears with IsSendPdfPassword switched on above.
        Assert.Contains("your last 4 digits of Thai National ID Card no.", mail.Html);
        var report = await db.EmailDeliveryReports.SingleAsync(r => r.EtaxNo == "E27" && r.DocumentNo == "D27-1");
        // The failed send still leaves a report, with SendCount 1. The document's email status
        // becomes 9202, and one SendFailedEbounce entry is written.
        Assert.Equal(((int)DeliveryStatus.Failed, 1), (report.StatusId, report.SendCount));
        Assert.Equal(9202, (await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D27-1")).EmailStatusId);
        Assert.Single(await db.JobTaskDetailHistories.Where(h => h.EtaxNo == "E27" && h.EventId == (int)EventHistoryType.SendFailedEbounce).ToListAsync());
    }

    [Fact]
    public async Task B18_the_mail_provider_callback_sets_delivered_or_failed_per_recipient()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC18", "1000000000018");
        var doc = Doc("DC18", "E18", "D18-1", "r1@d18.test,r2@d18.test");
        // The document starts at email status 2002, and only r1 has a report. The r2 report is
        // expected to be created by the bounce callback.
        doc.EmailStatusId = 2002;
        await SeedJobAsync(db, "DC18", "E18", doc);
        db.EmailDeliveryReports.Add(new EmailDeliveryReport { EtaxNo = "E18", DocumentNo = "D18-1", CompanyCode = "DC18", EmailAddress = "r1@d18.test", StatusId = 2002, SendCount = 1 });
        await db.SaveChangesAsync();
        var service = sp.GetRequiredService<IJobTaskDetailService>();

        // A local helper that posts one callback for EtaxNo E18, with the recipient inside Data.
        // It passes no error text unless one is given.
        Task Callback(string documentNo, RabbitMailStatus status, string email, string error = null) => service.UpdateStatusEmailCallbackAsync("E18", documentNo,
            new RabbitMailCallback { StatusCode = status, ErrorMessage = error, Data = new RabbitMailCallbackData { RecipientEmail = email } });

        await Callback("D18-1", RabbitMailStatus.Delivered, "r1@d18.test");
        // The first Delivered callback alone sets the document's email status to 9999.
        Assert.Equal(9999, (await db.JobTaskDetails.SingleAsync(d => d.EtaxNo == "E18")).EmailStatusId);
        await Callback("D18-1", RabbitMailStatus.HardBounce, "r2@d18.test", "mailbox full");
        // A blank recipient changes nothing. Only two reports exist at the end.
        await Callback("D18-1", RabbitMailStatus.Delivered, " ");
        // A callback for an unknown document is ignored without error.
        await Callback("NO-SUCH-DOC", RabbitMailStatus.Delivered, "r1@d18.test");

        var reports = await db.EmailDeliveryReports.Where(r => r.EtaxNo == "E18").OrderBy(r => r.EmailAddress).ToListAsync();
        Assert.Equal(new[] { ("r1@d18.test", 9999, (string)null), ("r2@d18.test", 9202, "mailbox full") }, reports.Select(r => (r.EmailAddress, r.StatusId, r.Message)));
        Assert.Equal(9202, (await db.JobTaskDetails.SingleAsync(d => d.EtaxNo == "E18")).EmailStatusId);
        // Exactly one history row: the bounce writes a SendFailedEbounce entry, and the Delivered
        // callbacks write none.
        Assert.Equal((int)EventHistoryType.SendFailedEbounce, (await db.JobTaskDetailHistories.SingleAsync(h => h.EtaxNo == "E18")).EventId);
    }

    [Fact]
    public async Task B19_a_document_is_cancelled_with_timeline_report_event_and_cancellation_mail()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC19", "1000000000019");
        var sent = Doc("DC19", "E19", "D19-2", "c3@d19.test");
        // D19-2 is given RD status Waiting. Cancelling it returns "job not found", and its status
        // stays 9999.
        sent.RdstatusId = (int)TransferRdStatus.Waiting;
        await SeedJobAsync(db, "DC19", "E19", Doc("DC19", "E19", "D19-1", "c1@d19.test, c2@d19.test"), sent);
        db.Customers.Add(new Customer { TaxId = BuyerTaxNo, CompanyCode = "DC19", CustomerName = "Buyer", LanguageCode = "th-TH", DateCreated = Now });
        db.Users.Add(new User { UserId = "u19", CompanyCode = "DC19", DisplayName = "User 19", AccessLevel = 1, DateCreated = Now });
        await db.SaveChangesAsync();
        // ModifiedBy on the cancelled document is expected to be the signed-in user u19.
        SignIn(sp, "u19");
        // The queue must be bound before the cancel runs. A message published before the binding
        // exists is not routed to the queue and would be missed.
        var events = await ListenAsync("UpdateReportDateDocumentEvent");
        var service = sp.GetRequiredService<IJobTaskDetailService>();

        // The result is a (success, error) tuple, with a null error on success.
        Assert.Equal((true, (string)null), await service.CancelledAsync("E19", "D19-1"));
        Assert.Equal((false, "job not found"), await service.CancelledAsync("E19", "D19-2"));
        Assert.Equal((false, "job not found"), await service.CancelledAsync("E19", "NO-SUCH-DOC"));

        var cancelled = await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D19-1");
        // Cancellation sets status 9990 and records the acting user.
        Assert.Equal((9990, "u19"), (cancelled.StatusId, cancelled.ModifiedBy));
        Assert.Equal(9999, (await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D19-2")).StatusId);
        var history = await db.JobTaskDetailHistories.SingleAsync(h => h.EtaxNo == "E19");
        Assert.Equal(("D19-1", (int)EventHistoryType.SendCancelled), (history.DocumentNo, history.EventId));
        foreach (var address in new[] { "c1@d19.test", "c2@d19.test" })
        {
            var mail = Assert.Single(Mail.MailsTo(address));
            // The subject is in Thai, the seeded customer's language, and embeds the profile name
            // and the document number.
            Assert.Equal("DC19 Seller: เอกสารใบกำกับภาษี หมายเลข D19-1 ถูกยกเลิกแล้ว", mail.Subject);
            Assert.Contains("D19-1 ถูกยกเลิกแล้ว", mail.Html);
            // The sender is a fixed notification address, not the profile's reply address.
            Assert.Equal("notification@mailer.example", mail.FromEmail);
        }
        Assert.Empty(Mail.MailsTo("c3@d19.test"));
        // The event body is JSON naming the company and the EtaxNo of the cancelled document.
        var published = JObject.Parse(await events.NextAsync());
        Assert.Equal(("DC19", "E19"), ((string)published["CompanyCode"], (string)published["EtaxNo"]));
        // Disposing closes the channel and the connection. The exclusive, auto-deleting queue goes
        // with them.
        await events.DisposeAsync();
    }

    [Fact]
    public async Task B20_the_document_grid_flags_expired_rows_and_fills_its_three_dropdowns()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC20", "1000000000020");
        // Sixty days old against the tenant's DayOfRecordDisplay of 30. This row is the one
        // flagged expired below.
        var old = Doc("DC20", "E20", "D20-3", "o@d20.test", created: Now.AddDays(-60));
        // No User row exists for u20b, so the dropdown is expected to show the raw id as its text.
        old.CreatedBy = "u20b";
        // This document gets type T02 and another seller name. The 388 filter then leaves only
        // "DC20 Seller" in the seller dropdown.
        var other = Doc("DC20", "E20", "D20-2", "o@d20.test");
        (other.DocumentType, other.SellerName) = ("T02", "Branch Seller");
        await SeedJobAsync(db, "DC20", "E20", Doc("DC20", "E20", "D20-1", "o@d20.test"), other, old);
        // u-DC20 is the CreatedBy that Doc gives by default, so those rows are listed under the
        // display name Alice.
        db.Users.Add(new User { UserId = "u-DC20", CompanyCode = "DC20", DisplayName = "Alice", DateCreated = Now });
        await db.SaveChangesAsync();
        var service = sp.GetRequiredService<IJobTaskDetailService>();

        var grid = await service.GetJobTaskDetailSummaryAsync("DC20", new MuiDataGridQueryOption());
        Assert.Equal(3, grid.Count);
        Assert.Equal(new[] { ("D20-1", false), ("D20-2", false), ("D20-3", true) }, grid.Result.Select(r => (r.DocumentNo, r.IsFileExpired)).OrderBy(r => r.DocumentNo));
        // The filter names the field in camelCase and keeps the two 388 documents.
        var only388 = new MuiDataGridQueryOption { FilterModel = new MuiDataGridFilterModel { Items = { new MuiDataGridFilterItem { Field = "documentType", Operator = "equals", Value = "388" } } } };
        Assert.Equal(2, (await service.GetJobTaskDetailSummaryAsync("DC20", only388)).Count);

        var createdBy = await service.GetJobTaskDetailCreatedByDropdownItemsAsync("DC20", new MuiDataGridQueryOption());
        // Each entry's text is the user's display name where a User row exists, else the raw id.
        // Its value is always the id.
        Assert.Equal(new[] { ("Alice", "u-DC20"), ("u20b", "u20b") }, createdBy.Select(t => (t.Text, t.Value)));
        var sellers = await service.GetJobTaskDetailSellerNameDropdownItemsAsync("DC20", only388);
        Assert.Equal(new[] { "DC20 Seller" }, sellers.Select(t => t.Value));
        var types = await service.GetJobTaskDetailDocumentTypeDropdownItemsAsync("DC20", new MuiDataGridQueryOption());
        // Each document code maps to a Thai display name in the type dropdown.
        Assert.Equal(new[] { ("ใบกำกับภาษี", "388"), ("ใบแจ้งหนี้/ใบกำกับภาษี", "T02") }, types.Select(t => (t.Text, t.Value)));
        // An unknown company yields an empty result rather than an error.
        Assert.Empty((await service.GetJobTaskDetailSummaryAsync("NO-SUCH-COMPANY", new MuiDataGridQueryOption())).Result);
    }

    [Fact]
    public async Task B21_mjml_is_compiled_to_html()
    {
        await using var scope = fixture.Scope();
        var service = scope.ServiceProvider.GetRequiredService<IJobTaskDetailService>();

        var html = await service.CompileMjmlToHtmlAsync("<mjml><mj-head><mj-html-attributes><mj-selector path=\".x\"></mj-selector></mj-html-attributes></mj-head>"
            + "<mj-body><mj-section><mj-column><mj-text>Hello   buyer</mj-text><mj-button href=\"https://example.test\">Open</mj-button></mj-column></mj-section></mj-body></mjml>");

        Assert.Contains("<html", html);
        Assert.Contains("Hello buyer", html);
        Assert.Contains("https://example.test", html);
        // An empty MJML string throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CompileMjmlToHtmlAsync(""));
    }

    [Fact]
    public async Task B22_documents_are_looked_up_marked_generated_and_given_an_rd_status()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC22", "1000000000022");
        // Statuses 1002, 1001, the default 9999, and 9100 give each document a different case for
        // the lookups below.
        await SeedJobAsync(db, "DC22", "E22", Doc("DC22", "E22", "D22-1", "x@d22.test", 1002), Doc("DC22", "E22", "D22-2", "x@d22.test", 1001),
            Doc("DC22", "E22", "D22-3", "x@d22.test"), Doc("DC22", "E22", "D22-4", "x@d22.test", 9100));
        var service = sp.GetRequiredService<IJobTaskDetailService>();

        // With false, the lookup returns the documents at 1001 and 1002. With true, it returns
        // only the one at 9999.
        Assert.Equal(new[] { "D22-1", "D22-2" }, (await service.GetJobTaskDetailsByEtaxNoAsync("E22", false)).Select(d => d.DocumentNo));
        Assert.Equal(new[] { "D22-3" }, (await service.GetJobTaskDetailsByEtaxNoAsync("E22", true)).Select(d => d.DocumentNo));
        // Only D22-1 is counted: D22-4 at 9100 is not changed, and the unknown number is skipped.
        // Afterwards D22-1 moves into the true list.
        Assert.Equal(1, await service.UpdateJobTaskDetailsByDocuments("E22", new List<string> { "D22-1", "D22-4", "NO-SUCH-DOC" }));
        Assert.Equal(new[] { "D22-1", "D22-3" }, (await service.GetJobTaskDetailsByEtaxNoAsync("E22", true)).Select(d => d.DocumentNo));
        Assert.Equal("D22-2", (await service.GetJobTaskDetailAsync("E22", "D22-2")).DocumentNo);
        Assert.Null(await service.GetJobTaskDetailAsync("E22", "NO-SUCH-DOC"));
        // The result is the number of rows changed: 1 for a match, 0 for an unknown document.
        // Accepted is stored as RD status 4003.
        Assert.Equal(1, await service.UpdateRDStatusAsync("E22", "D22-3", TransferRdStatus.Accepted));
        Assert.Equal(0, await service.UpdateRDStatusAsync("E22", "NO-SUCH-DOC", TransferRdStatus.Accepted));
        Assert.Equal(4003, (await db.JobTaskDetails.SingleAsync(d => d.DocumentNo == "D22-3")).RdstatusId);
    }

    [Fact]
    public async Task B23_a_document_timeline_keeps_the_latest_approval_newest_first_with_users_and_parsed_errors()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC23", "1000000000023");
        await SeedJobAsync(db, "DC23", "E23", Doc("DC23", "E23", "D23-1", "x@d23.test"));
        db.Users.Add(new User { UserId = "u23", CompanyCode = "DC23", DisplayName = "Dana", PictureUrl = "http://127.0.0.1/u23.png", AccessLevel = 1, DateCreated = Now });
        // A local row factory. A null user is recorded as System, otherwise as User. The time is
        // today's midnight plus the given minute, so minutes set the order.
        JobTaskDetailHistory Entry(EventHistoryType type, int minute, string user = null, string description = null) => new()
        {
            EtaxNo = "E23", DocumentNo = "D23-1", CompanyCode = "DC23", EventId = (int)type, CreatedByUserId = user, Description = description,
            CreatedByUserType = (int)(user == null ? UserHistoryType.System : UserHistoryType.User), DateCreated = Now.Date.AddMinutes(minute)
        };
        // The Accepted entries at minutes 3 and 5 and the SentToTaxAuthority entry at minute 2 are
        // inputs for the filtering checked below.
        db.JobTaskDetailHistories.AddRange(Entry(EventHistoryType.Created, 1, "u23"), Entry(EventHistoryType.SentToTaxAuthority, 2), Entry(EventHistoryType.Accepted, 3),
            Entry(EventHistoryType.Error, 4, description: "ER001 : Bad data : The buyer tax id is wrong"), Entry(EventHistoryType.Accepted, 5));
        var mailed = Entry(EventHistoryType.SentEmail, 6);
        // The metadata JSON's Email property is expected back as Metadata.Email on the timeline
        // entry.
        mailed.MetaData = "{\"Email\":\"x@d23.test\"}";
        db.JobTaskDetailHistories.Add(mailed);
        await db.SaveChangesAsync();
        SignIn(sp, "u23");
        var service = sp.GetRequiredService<IJobTaskDetailHistoryService>();

        var timeline = (await service.GetTimelineAsync("E23", "D23-1")).Data;

        // Four entries remain, numbered 1 to 4 newest first. Only the Accepted at minute 5 is
        // kept, and SentToTaxAuthority does not appear.
        Assert.Equal(new[] { (1, EventHistoryType.SentEmail, 6), (2, EventHistoryType.Accepted, 5), (3, EventHistoryType.Error, 4), (4, EventHistoryType.Created, 1) },
            timeline.Select(t => (t.No, t.Event.Id, t.DateCreated.Minute)));
        Assert.Equal("x@d23.test", timeline[0].Event.Metadata.Email);
        // The description "ER001 : Bad data : The buyer tax id is wrong" is split on " : " into
        // code, title and description.
        Assert.Equal(("ER001", "Bad data", "The buyer tax id is wrong"), (timeline[2].Event.Metadata.Code, timeline[2].Event.Metadata.Title, timeline[2].Event.Metadata.Description));
        // The user comes from the User row: DisplayName becomes FullName, and PictureUrl becomes
        // Url.
        Assert.Equal(("u23", "Dana", "http://127.0.0.1/u23.png"), (timeline[3].User.UserId, timeline[3].User.FullName, timeline[3].User.Url));
        Assert.Empty((await service.GetTimelineAsync("E23", "NO-SUCH-DOC")).Data);
    }

    [Fact]
    public async Task B24_timeline_events_are_recorded_one_by_one_and_in_bulk()
    {
        await using var scope = fixture.Scope();
        var (sp, db) = (scope.ServiceProvider, Db(scope));
        await SeedSellerAsync(db, "DC24", "1000000000024");
        await SeedJobAsync(db, "DC24", "E24", Doc("DC24", "E24", "D24-1", "x@d24.test"), Doc("DC24", "E24", "D24-2", "x@d24.test"));
        // i24 exists as a user, while "nobody" below has no row. The two cases are treated
        // differently.
        db.Users.AddRange(new User { UserId = "u24", CompanyCode = "DC24", PictureUrl = "p24", AccessLevel = 1, DateCreated = Now },
            new User { UserId = "i24", CompanyCode = "DC24", PictureUrl = "pi24", AccessLevel = 1, DateCreated = Now });
        await db.SaveChangesAsync();
        SignIn(sp, "u24");
        var service = sp.GetRequiredService<IJobTaskDetailHistoryService>();

        // The signed-in user u24 is recorded, and the data string becomes the Email in the
        // metadata.
        await service.InsertTimelineAsync("E24", "D24-2", "388", "DC24", EventHistoryType.SentEmail, data: "buyer@d24.test");
        // A system insert with the External type stores no user id and user type 3. Its metadata
        // carries the document type and the referenced document.
        await service.InsertTimelineFromSystemAsync("E24", "D24-2", "81", "DC24", EventHistoryType.CreatedAdjustment, UserHistoryType.External, refDocumentNo: "D24-1");
        // This Revise entry names a user with no row, and it is absent from the stored rows
        // asserted below.
        await service.InsertTimelineAsync("E24", "D24-2", "388", "DC24", EventHistoryType.Revise, userImportModel: new EventUserImportModel { UserId = "nobody", UserType = UserHistoryType.User });
        // In the bulk call, i24 is stored as given. The SentSms entry naming "nobody" is stored
        // under the signed-in u24, and the System entry with no user.
        await service.InsertTimelineBulkAsync(new List<TimelineEntryCreationDto>
        {
            new() { EtaxNo = "E24", DocumentNo = "D24-1", DocType = "80", CompanyCode = "DC24", HistoryType = EventHistoryType.CreatedReversation, RefEtaxNo = "E24", RefDocumentNo = "D24-2", UserImportModel = new EventUserImportModel { UserId = "i24", UserType = UserHistoryType.User } },
            new() { EtaxNo = "E24", DocumentNo = "D24-1", CompanyCode = "DC24", HistoryType = EventHistoryType.SentSms, Data = "0800000000", UserImportModel = new EventUserImportModel { UserId = "nobody", UserType = UserHistoryType.User } },
            new() { EtaxNo = "E24", DocumentNo = "D24-1", CompanyCode = "DC24", HistoryType = EventHistoryType.System, UserType = UserHistoryType.System },
        });
        // An empty list adds no rows.
        await service.InsertTimelineBulkAsync(new List<TimelineEntryCreationDto>());

        var rows = await db.JobTaskDetailHistories.Where(h => h.EtaxNo == "E24").OrderBy(h => h.Id).ToListAsync();
        // The rows are ordered by Id, which is insertion order. The event ids and user types are
        // compared as raw integers.
        Assert.Equal(new[]
        {
            ("D24-2", 8, "u24", 1), ("D24-2", 5, null, 3),
            ("D24-1", 4, "i24", 1), ("D24-1", 11, "u24", 1), ("D24-1", 1, null, 2)
        }, rows.Select(r => (r.DocumentNo, r.EventId, r.CreatedByUserId, r.CreatedByUserType)));
        Assert.Equal("buyer@d24.test", (string)JObject.Parse(rows[0].MetaData)["Email"]);
        var (adjusted, reversed) = (JObject.Parse(rows[1].MetaData), JObject.Parse(rows[2].MetaData));
        // Adjustment metadata nests the referenced document under Document, with its DocumentNo
        // and ETaxNo.
        Assert.Equal(("81", "D24-1", "E24"), ((string)adjusted["DocType"], (string)adjusted["Document"]["DocumentNo"], (string)adjusted["Document"]["ETaxNo"]));
        Assert.Equal(("80", "D24-2"), ((string)reversed["DocType"], (string)reversed["Document"]["DocumentNo"]));
        // SentSms stores its data as Tel.
        Assert.Equal("0800000000", (string)JObject.Parse(rows[3].MetaData)["Tel"]);
        // The System entry was given no data, and its metadata stays null.
        Assert.Null(rows[4].MetaData);
    }

    private static RabbitMailStandIn Mail => StandInServer.State.RabbitMail;

    private static ValdaRiaDbContext Db(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();

    /// <summary>
    /// Replaces the accessor's HttpContext with a principal holding only a "sub" claim. The
    /// non-empty authentication type makes the identity count as authenticated.
    /// </summary>
    private static void SignIn(IServiceProvider sp, string userId) =>
        sp.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", userId) }, "test"))
        };

    // A tenant with one seller profile (13-digit tax id) and one product that mails automatically.
    private static async Task<CompanyProfile> SeedSellerAsync(ValdaRiaDbContext db, string code, string taxId, string alert = null)
    {
        var profile = new CompanyProfile { CompanyCode = code + "0001", CompanyName = code + " Seller", TaxId = taxId, BranchNo = "00000", ReplyEmail = $"reply@{code.ToLowerInvariant()}.test", IsActive = true, DateCreated = Now };
        // When no alert list is given, the tenant falls back to a single alert address.
        // DayOfRecordDisplay 30 is what B20's expiry check runs against.
        db.Companies.Add(new Company { CompanyCode = code, CompanyName = code + " Tenant", GuId = Guid.NewGuid(), EmailAlert = alert ?? $"alert@{code}.test", DayOfRecordDisplay = 30, IsActive = true, DateCreated = Now });
        db.CompanyProfiles.Add(profile);
        // The product code "P" + code is the one Doc gives every document, so documents built by
        // Doc mail automatically unless the code is changed.
        db.Products.Add(new Product { ProductCode = "P" + code, TemplateNo = "01", CompanyCode = code, IsAutoSendMail = true, IsActive = true, DateCreated = Now });
        await db.SaveChangesAsync();
        return profile;
    }

    /// <summary>
    /// The code needs at least two characters. For "DC17", SellerTaxNo is "10000000000" + "17" +
    /// "00000". The status defaults to 9999, the creation date to Now, and BuyerName to "Buyer " +
    /// documentNo.
    /// </summary>
    private static JobTaskDetail Doc(string code, string etaxNo, string documentNo, string emails, int status = 9999, DateTime? created = null) => new()
    {
        EtaxNo = etaxNo, DocumentNo = documentNo, CompanyCode = code, ProductCode = "P" + code, TemplateNo = "01", DocumentType = "388", DateDocument = Now.Date,
        SellerTaxNo = "10000000000" + code[2..] + "00000", SellerName = code + " Seller", BuyerTaxNo = BuyerTaxNo, BuyerName = "Buyer " + documentNo,
        EmailAddress1 = emails, StatusId = status, Price = 100, Vat = 7, Total = 107, DateCreated = created ?? Now, CreatedBy = "u-" + code
    };

    private static async Task SeedJobAsync(ValdaRiaDbContext db, string code, string etaxNo, params JobTaskDetail[] documents)
    {
        // One job header per EtaxNo, saved in one call with its documents and any other pending
        // changes on the context.
        db.JobTasks.Add(new JobTask { EtaxNo = etaxNo, CompanyCode = code, ProductCode = "P" + code, TemplateNo = "01", StatusId = 9999, DateCreated = Now });
        db.JobTaskDetails.AddRange(documents);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The Thai province, district and subdistrict names match the rows B15 seeds. A customer name
    /// of "Buyer " + documentNo makes each request's buyer distinct.
    /// </summary>
    private static JobTaskRequestDelivery Request(string companyCode, string lineUserId, string liffId, string documentNo) => new()
    {
        CompanyCode = companyCode, LineUserId = lineUserId, LiffId = liffId, DocumentNo = documentNo, ReceiptNo = "RC-" + documentNo, Total = 535,
        DateRequest = Now, JobType = 1, RefDocumentMetadata = new[] { new { DocumentNo = documentNo } }, CreateBy = lineUserId, ModifiedBy = lineUserId,
        Address = new Address
        {
            CustomerName = "Buyer " + documentNo, TaxId = BuyerTaxNo, TaxSchemeId = "NIDN", EmailAddress = "buyer@line.test", PhoneNumber = "0800000000",
            Address1 = "1 Road", ProvinceName = "กรุงเทพมหานคร", DistrictName = "เขตพระนคร", SubdistrictName = "พระบรมมหาราชวัง", PostCode = "10200"
        }
    };

    // A queue of this test bound to the bus exchange for one event type.
    private async Task<EventListener> ListenAsync(string eventName)
    {
        // Uses the same EventBus settings the services under test are configured with, so the
        // listener reaches the same broker.
        var settings = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        var factory = new ConnectionFactory { HostName = settings.HostName, Port = settings.Port, UserName = settings.UserName, Password = settings.Password };
        var connection = await factory.CreateConnectionAsync();
        var channel = await connection.CreateChannelAsync();
        // The empty name lets the broker assign one. The queue is exclusive to this connection and
        // deleted when it closes.
        var queue = (await channel.QueueDeclareAsync("", durable: false, exclusive: true, autoDelete: true)).QueueName;
        // The exchange is named by fixture.Name, and the event name is the routing key, so only
        // that event type is delivered.
        await channel.QueueBindAsync(queue, fixture.Name, eventName);
        return new EventListener(connection, channel, queue);
    }

    private sealed record EventListener(IConnection Connection, IChannel Channel, string Queue) : IAsyncDisposable
    {
        public async Task<string> NextAsync()
        {
            // Polls up to 50 times at 100 ms intervals, about five seconds, before giving up.
            for (var i = 0; i < 50; i++)
            {
                // Auto-ack is on, so a returned message is removed from the queue at once.
                var message = await Channel.BasicGetAsync(Queue, true);
                if (message != null) return Encoding.UTF8.GetString(message.Body.ToArray());
                await Task.Delay(100);
            }
            throw new TimeoutException("no event published");
        }

        public async ValueTask DisposeAsync()
        {
            // The channel is closed before the connection that owns it.
            await Channel.DisposeAsync();
            await Connection.DisposeAsync();
        }
    }
}
