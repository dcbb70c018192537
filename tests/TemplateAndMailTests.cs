/*
 * Integration tests for email and PDF templates, per-profile template settings, template
 * resolution, outgoing mail, alert mail and running-number settings, run against the shared
 * fixture. Seed and EnsureEmailTemplates add their rows only when they are missing, because the
 * class fixture keeps one database for all tests and xUnit runs them in no fixed order. Services
 * learn the current company from the user that SignIn puts on the HTTP context. Template ids are
 * numbered per company: TM0001 has the built-in ET001 plus its own ET002 and ET003, and another
 * company numbers its own templates from ET002 again. Mail checks read what StandInServer
 * recorded, and the running-number test listens on the fixture's exchange for the change event.
 */
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using EventBus.RabbitMQ;
using Gofive.RabbitMail.Client.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mjml.Net;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Domain.ViewModels.RunningNumberSetting;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Stubs.Services.StandIn;
using Xunit;

namespace valdaRia.Tests;

public class TemplateAndMailTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// The company most tests sign in as; its seller profile's code is this value followed by 0001.
    /// </summary>
    private const string CompanyCode = "TM0001";
    /// <summary>
    /// The profile id, as text, for every template-setting call made for TM0001. Profile 18 is used
    /// for the second tenant and 99 has no settings.
    /// </summary>
    private const string ProfileId = "17";
    /// <summary>
    /// Static, so every test in the class seeds with the same tenant Guid; it ties the company to
    /// its profile row.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();

    // The company (client 4242), its user and one seller profile, once per class.
    private async Task Seed(AsyncServiceScope scope)
    {
        var db = scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();
        // Only the company row is checked, and all three rows are written in a single
        // SaveChangesAsync.
        if (!await db.Set<Company>().AnyAsync(c => c.CompanyCode == CompanyCode))
        {
            db.Add(new Company { CompanyCode = CompanyCode, CompanyName = "Mail Co", GuId = Tenant, RefClientId = 4242, IsActive = true });
            db.Add(new User { UserId = "u-tm", CompanyCode = CompanyCode, DisplayName = "Tom" });
            // The profile's code is TM0001 followed by 0001, and E9 uses it as the running-number
            // company code.
            db.Add(new CompanyProfile { CompanyCode = CompanyCode + "0001", TenantId = Tenant, CompanyName = "Mail Co", BranchNo = "00000", IsActive = true });
            await db.SaveChangesAsync();
        }
    }

    // Synchronous, so the HttpContext (an AsyncLocal) stays set in the calling test.
    private static IServiceProvider SignIn(AsyncServiceScope scope, string userId = "u-tm")
    {
        // Replaces the context with a user whose sub claim is the given id. The tests depend on
        // this to choose which company's templates and settings they see.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("sub", userId) }, "test"))
        };
        // Returns the same scope's provider so the caller can resolve services straight from it.
        return scope.ServiceProvider;
    }

    /// <summary>
    /// Builds two contents, language 0 prefixed TH and language 1 prefixed EN, around the same text
    /// in a minimal MJML body. Tests then find out which language was picked by searching for text
    /// such as EN blue v2.
    /// </summary>
    private static List<EmailTemplateContentViewModel> Mjml(string text) => new()
    {
        new() { LanguageId = 0, RawContent = $"<mjml><mj-body><mj-section><mj-column><mj-text>TH {text}</mj-text></mj-column></mj-section></mj-body></mjml>" },
        new() { LanguageId = 1, RawContent = $"<mjml><mj-body><mj-section><mj-column><mj-text>EN {text}</mj-text></mj-column></mj-section></mj-body></mjml>" },
    };

    // Two custom email templates (ET002, ET003) once per class; ET002 is updated to version 2.
    private static async Task EnsureEmailTemplates(IServiceProvider sp)
    {
        var templates = sp.GetRequiredService<IEmailTemplateService>();
        // More than one template means custom templates beyond the built-in ET001 already exist,
        // so creation is skipped. Only the first run asserts the ids handed out.
        if ((await templates.GetAllEmailTemplatesAsync()).Count > 1)
            return;
        Assert.Equal("ET002", (await templates.CreateEmailTemplateAsync(new() { TemplateName = "Blue", IsActive = true, Contents = Mjml("blue v1") })).TemplateId);
        // Red is created inactive; E3's active count and E4's fallback both depend on that.
        Assert.Equal("ET003", (await templates.CreateEmailTemplateAsync(new() { TemplateName = "Red", IsActive = false, Contents = Mjml("red") })).TemplateId);
        // The update replaces ET002's name and contents and raises its Version from 1 to 2, the
        // value E1 and E4 read back.
        var updated = await templates.UpdateEmailTemplateAsync(new() { TemplateId = "ET002", TemplateName = "Blue 2", IsActive = true, Contents = Mjml("blue v2") });
        Assert.Equal(2, updated.Version);
    }

    [Fact]
    public async Task E1_email_templates_are_listed_viewed_created_and_updated_with_the_mjml_default()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        await EnsureEmailTemplates(sp);
        var templates = sp.GetRequiredService<IEmailTemplateService>();

        var list = await templates.GetAllEmailTemplatesAsync();
        // The list is ordered by id, with the built-in ET001, named Default, first.
        Assert.Equal(new[] { "ET001", "ET002", "ET003" }, list.Select(t => t.TemplateId));
        Assert.Equal(new[] { "Default", "Blue 2", "Red" }, list.Select(t => t.TemplateName));

        var blue = await templates.GetEmailTemplateDetailByTemplateIdAsync("ET002");
        Assert.Equal(2, blue.Version);
        // Contents come back ordered by LanguageId, so index 1 is the English entry.
        Assert.Equal(new[] { 0, 1 }, blue.Contents.Select(c => c.LanguageId));
        Assert.Contains("EN blue v2", blue.Contents[1].RawContent);

        var builtIn = await templates.GetEmailTemplateDetailByTemplateIdAsync("ET001");
        // The built-in template's contents are stored as MJML, checked by their leading tag.
        Assert.All(builtIn.Contents, c => Assert.StartsWith("<mjml>", c.RawContent));

        // A malformed id and an id this company does not have both read as null.
        Assert.Null(await templates.GetEmailTemplateDetailByTemplateIdAsync("ET0x9"));
        Assert.Null(await templates.GetEmailTemplateDetailByTemplateIdAsync("ET099"));
        // Updates aimed at the built-in ET001 or at a missing id return null instead of saving.
        Assert.Null(await templates.UpdateEmailTemplateAsync(new() { TemplateId = "ET001", TemplateName = "No" }));
        Assert.Null(await templates.UpdateEmailTemplateAsync(new() { TemplateId = "ET050", TemplateName = "No" }));
    }

    [Fact]
    public async Task E1_a_template_needs_contents_and_a_header_only_update_is_saved_with_its_contents_kept()
    {
        await using var scope = fixture.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();
        // A separate company and user, so this test's numbering does not depend on TM0001's
        // templates.
        db.Add(new Company { CompanyCode = "TM0003", CompanyName = "Third Co", GuId = Guid.NewGuid(), IsActive = true });
        db.Add(new User { UserId = "u-tm3", CompanyCode = "TM0003", DisplayName = "Tam" });
        await db.SaveChangesAsync();
        var templates = SignIn(scope, "u-tm3").GetRequiredService<IEmailTemplateService>();

        // A create without contents returns null and uses up no id; the next create still gets
        // ET002.
        Assert.Null(await templates.CreateEmailTemplateAsync(new() { TemplateName = "Empty", IsActive = true }));
        Assert.Equal("ET002", (await templates.CreateEmailTemplateAsync(new() { TemplateName = "Full", IsActive = true, Contents = Mjml("full") })).TemplateId);
        // An update without contents succeeds. The reads below show the new name together with the
        // English content from creation.
        Assert.NotNull(await templates.UpdateEmailTemplateAsync(new() { TemplateId = "ET002", TemplateName = "Full 2", IsActive = true }));
        Assert.Equal(new[] { "Default", "Full 2" }, (await templates.GetAllEmailTemplatesAsync()).Select(t => t.TemplateName));
        Assert.Contains("EN full", (await templates.GetEmailTemplateDetailByTemplateIdAsync("ET002")).Contents[1].RawContent);
    }

    [Fact]
    public async Task E2_email_template_per_document_code_of_a_profile()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        await EnsureEmailTemplates(sp);
        var templates = sp.GetRequiredService<IEmailTemplateService>();

        // Settings take a full id or a bare number, so Receipt 3 is stored as ET003. The returned
        // Message is null on success.
        var saved = await templates.UpdateEmailTemplateSettingsAsync(ProfileId, new() { Invoice = "ET002", Receipt = "3", TaxInvoice = "ET001" });
        Assert.Equal((ProfileId, (string)null), (saved.CompanyProfileId, saved.Message));
        // A second call that names only Invoice changes that mapping and leaves the first call's
        // other mappings in place.
        await templates.UpdateEmailTemplateSettingsAsync(ProfileId, new() { Invoice = "ET003" });

        var settings = await templates.GetEmailTemplateSettingsAsync(ProfileId);
        // CreditNote was never set and reads back as ET001.
        Assert.Equal(("ET003", "ET003", "ET001", "ET001"), (settings.Invoice, settings.Receipt, settings.TaxInvoice, settings.CreditNote));

        // An id the company does not have is refused with this message, and the DebitNote mapping
        // stays at ET001.
        var unknown = await templates.UpdateEmailTemplateSettingsAsync(ProfileId, new() { DebitNote = "ET077" });
        Assert.Equal("Template ID ET077 does not exist", unknown.Message);
        Assert.Equal("ET001", (await templates.GetEmailTemplateSettingsAsync(ProfileId)).DebitNote);
    }

    [Fact]
    public async Task E3_count_of_a_clients_email_templates()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        await EnsureEmailTemplates(sp);
        var templates = sp.GetRequiredService<IEmailTemplateService>();

        // The company is found by its RefClientId, 4242. Only custom templates are counted: ET002
        // and ET003 make 2, and only ET002 is active.
        var count = (await templates.GetEmailTemplateCountByClientIdAsync("4242")).Data;
        Assert.Equal((CompanyCode, 2, 1), (count.CompanyCode, count.TotalCount, count.ActiveCount));
        // A numeric id that matches no company gives null, while a non-numeric id throws
        // ArgumentException.
        Assert.Null(await templates.GetEmailTemplateCountByClientIdAsync("999"));
        await Assert.ThrowsAsync<ArgumentException>(() => templates.GetEmailTemplateCountByClientIdAsync("abc"));
    }

    [Fact]
    public async Task E4_template_resolved_for_profile_code_and_language_falling_back_to_ET001()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        await EnsureEmailTemplates(sp);
        // For this profile, TaxInvoice maps to ET002 and Receipt maps to the inactive ET003.
        await sp.GetRequiredService<IEmailTemplateService>().UpdateEmailTemplateSettingsAsync(ProfileId, new() { TaxInvoice = "ET002", Receipt = "ET003" });
        var resolver = sp.GetRequiredService<IEmailTemplateResolutionService>();

        var en = await resolver.ResolveTemplateAsync(ProfileId, "388", "EN");
        // DisplayTemplateId is the number inside ET002, Version is the updated 2, and the language
        // code EN comes back as "1".
        Assert.Equal((2, 2, "1"), (en.DisplayTemplateId, en.Version, en.LanguageCode));
        Assert.Contains("EN blue v2", en.MJMLContent);
        // The int overload takes the language id directly; 0 selects the TH content.
        Assert.Contains("TH blue v2", (await resolver.ResolveTemplateAsync(ProfileId, "388", 0)).MJMLContent);

        // An unknown language code such as FR falls back to the language-0 TH content.
        Assert.Contains("TH blue v2", (await resolver.ResolveTemplateAsync(ProfileId, "388", "FR")).MJMLContent);

        // ET003 is inactive, "80" has no setting, profile 99 has none: each falls back to ET001,
        // whose MJML renders once its placeholders are filled.
        foreach (var (profile, code, language) in new[] { (ProfileId, "T01", "EN"), (ProfileId, "80", "TH"), ("99", "388", "1") })
        {
            var fallback = await resolver.ResolveTemplateAsync(profile, code, language);
            Assert.Equal(1, fallback.DisplayTemplateId);
            // Puts a colour into themeColor and turns every other {{name}} into v-name, so
            // {{documentNo}} becomes v-documentNo. The renderer then sees plain text, and the
            // check below shows that placeholder reaches the HTML.
            var filled = Regex.Replace(fallback.MJMLContent.Replace("{{themeColor}}", "#E91E26"), @"\{\{(\w+)\}\}", "v-$1");
            // Mjml.Net reports problems in Errors rather than throwing, so an empty list means the
            // fallback MJML is valid.
            var render = new MjmlRenderer().Render(filled);
            Assert.Empty(render.Errors);
            Assert.Contains("v-documentNo", render.Html);
        }
    }

    [Fact]
    public async Task E4_two_tenants_with_same_numbered_templates_each_get_their_own()
    {
        await using (var scope = fixture.Scope())
        {
            await Seed(scope);
            var sp = SignIn(scope);
            await EnsureEmailTemplates(sp);
            // Maps TM0001's invoices to its blue ET002.
            await sp.GetRequiredService<IEmailTemplateService>().UpdateEmailTemplateSettingsAsync(ProfileId, new() { Invoice = "ET002" });
            var db = sp.GetRequiredService<ValdaRiaDbContext>();
            // The second company and its user are added only once across runs.
            if (!await db.Set<Company>().AnyAsync(c => c.CompanyCode == "TM0002"))
            {
                db.Add(new Company { CompanyCode = "TM0002", CompanyName = "Other Co", GuId = Guid.NewGuid(), IsActive = true });
                db.Add(new User { UserId = "u-tm2", CompanyCode = "TM0002", DisplayName = "Tina" });
                await db.SaveChangesAsync();
            }
        }
        // Each tenant gets a new scope, and so a new database context.
        await using (var scope = fixture.Scope())
        {
            var templates = SignIn(scope, "u-tm2").GetRequiredService<IEmailTemplateService>();
            // When only the built-in template exists, Green is created and also receives ET002,
            // the same id as TM0001's blue template.
            if ((await templates.GetAllEmailTemplatesAsync()).Count == 1)
                Assert.Equal("ET002", (await templates.CreateEmailTemplateAsync(new() { TemplateName = "Green", IsActive = true, Contents = Mjml("green") })).TemplateId);
            // Profile 18 is the second tenant's; its invoice mapping uses that same id, ET002.
            await templates.UpdateEmailTemplateSettingsAsync("18", new() { Invoice = "ET002" });
        }
        await using (var scope = fixture.Scope())
        {
            var resolver = scope.ServiceProvider.GetRequiredService<IEmailTemplateResolutionService>();
            // Both profiles resolve in one scope and each gets its own tenant's ET002: green for
            // 18, blue v2 for profile 17.
            Assert.Contains("EN green", (await resolver.ResolveTemplateAsync("18", "380", "EN")).MJMLContent);
            Assert.Contains("EN blue v2", (await resolver.ResolveTemplateAsync(ProfileId, "380", "EN")).MJMLContent);
        }
    }

    [Fact]
    public async Task E5_pdf_templates_are_listed_read_created_and_updated()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var pdf = SignIn(scope).GetRequiredService<IPdfTemplateService>();
        var contents = new List<PdfTemplateContentViewModel> { new() { LanguageId = 0, RawContent = "<p>th</p>" }, new() { LanguageId = 1, RawContent = "<p>en</p>" } };

        // PDF templates are numbered apart from email templates, so TM0001's first PDF template is
        // ET002 as well.
        Assert.Equal("ET002", (await pdf.CreatePdfTemplateAsync(new() { TemplateName = "Plain", IsActive = true, Contents = contents })).TemplateId);
        Assert.Equal("ET003", (await pdf.CreatePdfTemplateAsync(new() { TemplateName = "Fancy", IsActive = true, Contents = contents })).TemplateId);
        // As with email templates, a create without contents returns null.
        Assert.Null(await pdf.CreatePdfTemplateAsync(new() { TemplateName = "Empty", IsActive = true }));
        Assert.Equal(new[] { "ET001", "ET002", "ET003" }, (await pdf.GetAllPdfTemplatesAsync()).Select(t => t.TemplateId));

        // An update that sends only an English content replaces the whole set; the read below
        // holds a single entry, and Version becomes 2.
        var updated = await pdf.UpdatePdfTemplateAsync("ET003", new() { TemplateName = "Fancy 2", IsActive = true, Contents = new() { new() { LanguageId = 1, RawContent = "<p>en 2</p>" } } });
        Assert.Equal(("ET003", 2), (updated.TemplateId, updated.Version));
        var fancy = await pdf.GetPdfTemplateByIdAsync("ET003");
        Assert.Equal(("Fancy 2", 2), (fancy.TemplateName, fancy.Version));
        Assert.Equal("<p>en 2</p>", Assert.Single(fancy.Contents).RawContent);
        // A lookup also takes a bare number: 2 finds ET002, which still has both contents.
        Assert.Equal(2, (await pdf.GetPdfTemplateByIdAsync("2")).Contents.Count);
        Assert.True((await pdf.GetPdfTemplateByIdAsync("ET001")).IsDefault);

        Assert.Null(await pdf.GetPdfTemplateByIdAsync("ET099"));
        // Updating the default ET001 or a malformed id returns null.
        Assert.Null(await pdf.UpdatePdfTemplateAsync("ET001", new() { TemplateName = "No" }));
        Assert.Null(await pdf.UpdatePdfTemplateAsync("ETxx", new() { TemplateName = "No" }));

        // A header-only update keeps the contents.
        Assert.NotNull(await pdf.UpdatePdfTemplateAsync("ET002", new() { TemplateName = "Plain 2", IsActive = true }));
        var plain = await pdf.GetPdfTemplateByIdAsync("ET002");
        Assert.Equal(("Plain 2", 2), (plain.TemplateName, plain.Contents.Count));
    }

    [Fact]
    public async Task E6_pdf_template_per_document_code()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var pdf = SignIn(scope).GetRequiredService<IPdfTemplateService>();

        // CreditNote 3 becomes ET003, and the malformed DebitNote is dropped while the call still
        // reports success; DebitNote then reads ET001.
        Assert.True((await pdf.UpdatePdfTemplateSettingsAsync(ProfileId, new() { Invoice = "ET002", CreditNote = "3", DebitNote = "bad" })).Success);
        // PDF settings accept ET004 even though no PDF template with that id is created in these
        // tests.
        Assert.True((await pdf.UpdatePdfTemplateSettingsAsync(ProfileId, new() { Invoice = "ET004" })).Success);
        var settings = await pdf.GetPdfTemplateSettingsAsync(ProfileId);
        Assert.Equal(("ET004", "ET003", "ET001"), (settings.Invoice, settings.CreditNote, settings.DebitNote));

        // When no value in the request is a valid id, the call fails with this message.
        Assert.Equal("No valid template mappings found to update", (await pdf.UpdatePdfTemplateSettingsAsync(ProfileId, new() { Receipt = "ETzz" })).Message);
        // A blank profile id is refused on update, and an empty one reads as null.
        Assert.Equal("Company profile ID is required", (await pdf.UpdatePdfTemplateSettingsAsync(" ", new() { Invoice = "ET002" })).Message);
        Assert.Null(await pdf.GetPdfTemplateSettingsAsync(""));
    }

    [Fact]
    public async Task E7_mail_goes_through_the_client_library_and_the_http_api()
    {
        await using var scope = fixture.Scope();
        var mail = scope.ServiceProvider.GetRequiredService<IEmailService>();
        // StandInServer's RabbitMail record; MailsTo lists what it received for one recipient.
        var sent = StandInServer.State.RabbitMail;

        // Sends with one attachment and no sender, so the default sender asserted below is used.
        await mail.SendAsync("a@buyer.test", "<p>one</p>", "First", new List<EmailAttachment> { new() { FileName = "x.pdf", Content = new byte[] { 1 } } });
        // The positional arguments after the null attachments are reply-to, sender address,
        // callback URL and sender name, as the assertions on the second mail show.
        var second = await mail.SendWithGetResponseAsync("b@buyer.test", "<p>two</p>", "Second", null, "reply@seller.test", "sales@seller.test", "http://127.0.0.1/cb", "Seller");
        Assert.True(second.IsSuccess);
        // Fills companyName and taxId into the HTML template file; the tax id must appear in the
        // sent HTML.
        var fromTemplate = await mail.SendNotificationFromHtmlTemplate(new() { ["companyName"] = "Acme", ["taxId"] = "0105551234567" },
            Path.Combine("Template", "emailToChannelCompanyUploadPP20.html"), "c@ops.test", "Third");
        Assert.True(fromTemplate.IsSuccess);

        var one = Assert.Single(sent.MailsTo("a@buyer.test"));
        Assert.Equal(("First", "Notification@mailer.example", 1), (one.Subject, one.FromEmail, one.AttachmentCount));
        var two = Assert.Single(sent.MailsTo("b@buyer.test"));
        Assert.Equal(("sales@seller.test", "Seller", "reply@seller.test", "http://127.0.0.1/cb"), (two.FromEmail, two.FromName, two.ReplyTo, two.CallbackUrl));
        Assert.Contains("0105551234567", Assert.Single(sent.MailsTo("c@ops.test")).Html);

        // The template id and data are sent as given, and the server records the API key the
        // service configured.
        Assert.True(await mail.SendEmail(new RabbitMailObject<Dictionary<string, string>> { TemplateId = 7, ToEmail = "d@buyer.test", FromEmail = "n@mailer.example", Subject = "Fourth", Data = new() { ["name"] = "Dee" } }));
        var four = Assert.Single(sent.MailsTo("d@buyer.test"));
        Assert.Equal((7, "Dee", "local-rabbitmail-key"), (four.TemplateId, (string)four.Data["name"], four.ApiKey));
        await mail.RegisterDomainAsync(new RabbitDomainRequest { Name = "seller.test" });
        // A blank domain name is not registered, so only seller.test ends up recorded.
        await mail.RegisterDomainAsync(new RabbitDomainRequest { Name = "" });
        Assert.Equal(new[] { "seller.test" }, sent.Domains);

        // Mistakes: no recipient (refused by RabbitMail), a template file that is not there.
        Assert.False(await mail.SendEmail(new RabbitMailObject<string> { TemplateId = 7, FromEmail = "n@mailer.example" }));
        // A missing template file fails with a message and sends nothing to that recipient.
        var missing = await mail.SendNotificationFromHtmlTemplate(new(), Path.Combine("Template", "nope.html"), "e@ops.test", "Fifth");
        Assert.Equal((false, "Template file not found"), (missing.IsSuccess, missing.Message));
        Assert.Empty(sent.MailsTo("e@ops.test"));
    }

    [Fact]
    public async Task E8_alert_mail_goes_to_the_address_stored_under_a_config_type()
    {
        await using var scope = fixture.Scope();
        var alerts = scope.ServiceProvider.GetRequiredService<IMsTeamNotificationService>();
        var data = new Dictionary<string, string> { ["companyName"] = "Acme", ["companyCode"] = "AC0001" };

        // The recipient comes from the address stored for MsTeam_CompanyCert, and the template
        // data is filled into the HTML.
        Assert.True(await alerts.SendNotificationFromHtmlTemplate(data, "emailToChannelCompanyUploadPP20.html", ConfigType.MsTeam_CompanyCert, "New Company Certificate"));
        var alert = Assert.Single(StandInServer.State.RabbitMail.MailsTo("alerts@localhost"));
        Assert.Equal("New Company Certificate", alert.Subject);
        Assert.Contains("AC0001", alert.Html);

        // Returns false for the WebUrl type, and also for a template file that does not exist.
        Assert.False(await alerts.SendNotificationFromHtmlTemplate(data, "emailToChannelCompanyUploadPP20.html", ConfigType.WebUrl, "x"));
        Assert.False(await alerts.SendNotificationFromHtmlTemplate(data, "nope.html", ConfigType.MsTeam_CompanyCert, "x"));
    }

    [Fact]
    public async Task E9_running_number_settings_are_saved_published_read_back_and_prefixes_checked()
    {
        await using var scope = fixture.Scope();
        await Seed(scope);
        var sp = SignIn(scope);
        var settings = sp.GetRequiredService<IRunningNumberSettingService>();
        // The profile code, TM00010001, is used as the company code of the running-number
        // settings.
        var profile = CompanyCode + "0001";

        var bus = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        var factory = new ConnectionFactory { HostName = bus.HostName, Port = bus.Port, UserName = bus.UserName, Password = bus.Password };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // A server-named, non-durable, exclusive, auto-delete queue bound to the fixture's
        // exchange with the event name as routing key catches the published change.
        var queue = (await channel.QueueDeclareAsync("", false, true, true)).QueueName;
        await channel.QueueBindAsync(queue, fixture.Name, "RunningNumberSettingsChangedEvent");

        var created = await settings.CreateOrUpdateRunningNumberSettings(new RunningNumberSettingRequestModel
        {
            CompanyCode = profile, RunningType = 1, IsActive = true,
            Configs = new() { new() { DocumentCode = "380", Prefix = "INV", StartNumber = "0001" }, new() { DocumentCode = "388", Prefix = "TAX", StartNumber = "050" }, new() { DocumentCode = "999", Prefix = "X", StartNumber = "1" } }
        });
        // The unknown document code 999 is dropped, so only 380 and 388 are saved.
        Assert.Equal(new[] { "380", "388" }, ((List<RunningNumberSetting>)created.Data).Select(s => s.DocumentCode));

        BasicGetResult message = null;
        // Polls up to 50 times, 100 ms apart (about five seconds), with auto-ack, because the
        // message may not have arrived yet.
        for (var i = 0; i < 50 && message == null; i++)
        {
            message = await channel.BasicGetAsync(queue, true);
            await Task.Delay(message == null ? 100 : 0);
        }
        var published = JObject.Parse(Encoding.UTF8.GetString(message.Body.ToArray()));
        // Accepts either PascalCase or camelCase property names; the item count of 2 matches the
        // two saved configs.
        Assert.Equal(profile, (string)(published["CompanyCode"] ?? published["companyCode"]));
        Assert.Equal(2, ((JArray)(published["Items"] ?? published["items"])).Count);

        // Second call: 380 keeps its prefix with a higher start, 388 is left out and retired.
        await settings.CreateOrUpdateRunningNumberSettings(new RunningNumberSettingRequestModel
        {
            CompanyCode = profile, RunningType = 1, IsActive = true,
            Configs = new() { new() { DocumentCode = "380", Prefix = "INV", StartNumber = "0100" } }
        });
        var read = (RunningNumberSettingRequestModel)(await settings.GetRunningNumberSettings(profile)).Data;
        var inv = read.Configs.Single(c => c.DocumentCode == "380");
        // The start is kept as text with its zero padding, and no number has been handed out yet.
        Assert.Equal(("INV", "0100", (string)null), (inv.Prefix, inv.StartNumber, inv.LastNumber));
        // After this call the settings as a whole read back inactive.
        Assert.False(read.IsActive);

        // Turning a retired series back on never lowers its counter below numbers already handed out.
        await settings.CreateOrUpdateRunningNumberSettings(new RunningNumberSettingRequestModel
        {
            CompanyCode = profile, RunningType = 1, IsActive = true,
            Configs = new() { new() { DocumentCode = "380", Prefix = "INV", StartNumber = "0100" }, new() { DocumentCode = "388", Prefix = "TAX", StartNumber = "001" } }
        });
        read = (RunningNumberSettingRequestModel)(await settings.GetRunningNumberSettings(profile)).Data;
        var tax = read.Configs.Single(c => c.DocumentCode == "388");
        // 388's earlier start was 050, so LastNumber reads 049, kept at three digits, even though
        // the new start is 001.
        Assert.Equal(("001", "049", true), (tax.StartNumber, tax.LastNumber, read.IsActive));

        // A prefix counts as in use when another document code of the profile holds it: INV
        // belongs to 380 and TAX to 388.
        Assert.True(await settings.IsPrefixInUseAsync("INV", "388", profile));
        // A padded INV checked for 380 reports false, as do an unused prefix and an empty one.
        Assert.False(await settings.IsPrefixInUseAsync(" INV ", "380", profile));
        Assert.True(await settings.IsPrefixInUseAsync("TAX", "380", profile));
        Assert.False(await settings.IsPrefixInUseAsync("RCP", "380", profile));
        Assert.False(await settings.IsPrefixInUseAsync("", "380", profile));
        // For the unknown profile XX9999 any prefix reports in use.
        Assert.True(await settings.IsPrefixInUseAsync("NEW", "380", "XX9999"));
        Assert.Equal(HttpStatusCode.INVALID, (await settings.GetRunningNumberSettings("XX9999")).status.Code);
        // An unknown profile on read and an empty company code on save both give INVALID.
        Assert.Equal(HttpStatusCode.INVALID, (await settings.CreateOrUpdateRunningNumberSettings(new() { CompanyCode = "" })).status.Code);

        // A company whose stored settings are all for unknown document codes reads back with no configs.
        var db = sp.GetRequiredService<ValdaRiaDbContext>();
        db.Add(new CompanyProfile { CompanyCode = CompanyCode + "0002", TenantId = Tenant, CompanyName = "Mail Co 2", BranchNo = "00000", IsActive = true });
        // Written straight to the table; the entity's StartNumber is numeric, while the request
        // model carries it as text.
        db.Add(new RunningNumberSetting { CompanyCode = CompanyCode + "0002", DocumentCode = "999", Prefix = "X", StartNumber = 1, SuffixSize = 1, IsActive = true, DateCreated = DateTime.UtcNow });
        await db.SaveChangesAsync();
        Assert.Empty(((RunningNumberSettingRequestModel)(await settings.GetRunningNumberSettings(CompanyCode + "0002")).Data).Configs);
    }
}
