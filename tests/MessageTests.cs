/*
 * Runs end-to-end tests of the program's message handling. Each test seeds rows through a scoped
 * EF Core context, then either publishes integration events on the event bus or puts raw messages
 * straight onto RabbitMQ queues. It then polls the database, captured log lines or queue depths
 * until the expected effect appears. xUnit creates the class fixture once for all tests in this
 * class; it supplies the service provider, configuration and new scopes. Each test writes under
 * its own key prefix (A2, A3, RDR, DUP1 and so on), so the tests can share one database and
 * broker. Command tests instead send commands through IMediatorHandler in a single scope, then
 * read both the rows and the domain notifications that scope collected.
 */
using System.Collections.Concurrent;
using System.Text;
using EventBus.Abstractions;
using EventBus.Events;
using EventBus.RabbitMQ;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using valdaRia.Core.Application.Configurations;
using valdaRia.Core.Domain.Commands;
using valdaRia.Core.Domain.EventHandlers;
using valdaRia.Core.Domain.Events;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Models.Enums;
using valdaRia.Core.Domain.ViewModels;
using valdaRia.Core.Generator.Models;
using valdaRia.Delivery.Domain.ViewModels;
using valdaRia.Domain.Core.Bus;
using valdaRia.Domain.Core.Enums;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.Notifications;
using valdaRia.Stubs.Services.Delivery;
using Xunit;
using RegenerateXmlEvent = valdaRia.Delivery.Domain.IntegrationEvents.RegenerateXmlEvent;
using UpdateUserEvent = valdaRia.Delivery.Domain.IntegrationEvents.UpdateUserEvent;

namespace valdaRia.Tests;

/// <summary>
/// The fixture arrives through the primary constructor and is shared by every test in the class, so
/// any state it holds (the root provider, its logger factory) carries over from one test to the
/// next.
/// </summary>
public class MessageTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    /// <summary>
    /// Name of the queue the common delay queues dead-letter into; AssertDelayQueue expects it as
    /// their target and PutOnQueueUntil writes to it directly.
    /// </summary>
    private const string CommonTarget = "valdaRia.API-Common";

    // ---- A2 .. A9: events on RabbitMQ ----

    [Fact]
    public async Task A2_rd_gateway_events_store_profiles_registrations_and_document_rd_status()
    {
        // Gives etax "A2-JOB" and documents "A2-INV-1" and "A2-INV-2", seeded with no RD status.
        var (etax, docs) = await SeedJob("A2", 2);
        var now = new DateTime(2024, 5, 1, 10, 0, 0);
        // Mixes valid events with two that must have no effect: a status event with an empty
        // profile code and a tax invoice response for a document that does not exist.
        await Publish(
            new RDTraderRegistrationEvent(new TraderRegistration { ProfileCode = "A2P1", TaxId = "1234567890123", CompanyName = "One", Timestamp = now }),
            new RDTraderRegistrationEvent(new TraderRegistration { ProfileCode = "A2P2", TaxId = "1234567890124", CompanyName = "Two", Timestamp = now }),
            new RDInformStatusEvent(new RdProfile { ProfileCode = "A2P1", TaxId = "1234567890123", Status = "Active", Timestamp = now }),
            new RDInformStatusEvent(new RdProfile { ProfileCode = "", Status = "Active" }), // no profile code: ignored
            new RDTaxInvoiceResponseEvent(etax, docs[0], "CONV-A2-1", (int)TransferRdStatus.Accepted),
            new RDTaxInvoiceResponseEvent(etax, docs[1], "CONV-A2-2", (int)TransferRdStatus.Rejected, "bad"),
            new RDTaxInvoiceResponseEvent(etax, "NO-SUCH-DOC", "CONV-X", (int)TransferRdStatus.Accepted));

        // Only the second document's rejection is awaited; the other checks below rely on the
        // earlier effects having landed by the time it shows.
        await WaitFor(async db => await db.JobTaskDetails.AnyAsync(d => d.DocumentNo == docs[1] && d.RdstatusId == (int)TransferRdStatus.Rejected));
        await using var scope = fixture.Scope();
        var db = Db(scope);
        // The filter also matches an empty profile code, so the single expected row proves the
        // empty-code event stored nothing and that the A2P2 registration alone created no profile.
        Assert.Equal(new[] { "A2P1" }, await db.RdProfiles.Where(p => p.ProfileCode.StartsWith("A2") || p.ProfileCode == "").Select(p => p.ProfileCode).ToListAsync());
        var registrations = await db.TraderRegistrations.Where(r => r.ProfileCode.StartsWith("A2")).OrderBy(r => r.ProfileCode).ToListAsync();
        // Rows are ordered by profile code, so A2P1 comes first; only A2P1 also received a status
        // event, and only it is expected to be accepted.
        Assert.Equal(new[] { true, false }, registrations.Select(r => r.IsAccepted));
        var details = await db.JobTaskDetails.Where(d => d.EtaxNo == etax).OrderBy(d => d.DocumentNo).ToListAsync();
        // The query is by etax, so exactly two values also shows that the NO-SUCH-DOC response
        // added no detail row.
        Assert.Equal(new int?[] { 4003, 4004 }, details.Select(d => d.RdstatusId));
        Assert.Equal(new[] { "CONV-A2-1", "CONV-A2-2" }, details.Select(d => d.ConversationId));
    }

    [Fact]
    public async Task A3_last_login_event_records_the_users_last_login()
    {
        // NewUser defaults to company C1, so that company is created first if absent.
        await EnsureCompanies("C1");
        await Seed(NewUser("a3-u1"), NewUser("a3-u2"));
        var t1 = new DateTime(2024, 6, 1, 8, 30, 0);
        var t2 = new DateTime(2024, 6, 2, 9, 45, 0);
        // The unknown user sits between two known ones, so the handler must skip it without
        // stopping the later event.
        await Publish(new UpdateUserLastLoginEvent("a3-u1", t1), new UpdateUserLastLoginEvent("a3-nobody", t1), new UpdateUserLastLoginEvent("a3-u2", t2));

        // AsNoTracking on each poll makes every read return the current database value.
        await WaitFor(async db => (await db.Users.AsNoTracking().SingleAsync(u => u.UserId == "a3-u2")).DateLastLogin == t2);
        await using var scope = fixture.Scope();
        Assert.Equal(t1, (await Db(scope).Users.AsNoTracking().SingleAsync(u => u.UserId == "a3-u1")).DateLastLogin);
        // A login event for an unknown user must not create that user.
        Assert.False(await Db(scope).Users.AnyAsync(u => u.UserId == "a3-nobody"));
    }

    [Fact]
    public async Task A4_update_user_event_adds_a_new_user_and_updates_a_known_one()
    {
        await EnsureCompanies("C-OLD", "C-NEW");
        await Seed(NewUser("a4-old", "C-OLD", "Old Name"));
        await Publish(
            new UpdateUserEvent(new UserDto { UserId = "a4-old", CompanyCode = "C-NEW", FullName = "New Name", AccessLevel = 99 }),
            new UpdateUserEvent(new UserDto { UserId = "", FullName = "No id" }),
            new UpdateUserEvent(new UserDto { UserId = "a4-new", CompanyCode = "C-NEW", FullName = "Fresh User", PictureUrl = "http://pic/1", AccessLevel = 1 }));

        // The new user is the last effect awaited; it arrives after the empty-id event.
        await WaitFor(async db => await db.Users.AnyAsync(u => u.UserId == "a4-new"));
        await using var scope = fixture.Scope();
        var users = await Db(scope).Users.AsNoTracking().Where(u => u.UserId.StartsWith("a4")).OrderBy(u => u.UserId).ToListAsync();
        Assert.Equal(new[] { "a4-new", "a4-old" }, users.Select(u => u.UserId));
        // A user added by the event is expected to be active, with the creator set to the system
        // name rather than to the test's "test".
        Assert.Equal(("Fresh User", "C-NEW", true, "valdaRia System"), (users[0].DisplayName, users[0].CompanyCode, users[0].IsActive == true, users[0].CreatedBy));
        // The known user has its name, company and access level overwritten from the DTO and the
        // modifier set to the system name.
        Assert.Equal(("New Name", "C-NEW", 99, "valdaRia System"), (users[1].DisplayName, users[1].CompanyCode, users[1].AccessLevel, users[1].ModifiedBy));
    }

    [Fact]
    public async Task A5_regenerate_xml_event_marks_documents_for_reprocessing_and_regenerates_their_xml()
    {
        // Both documents start as Rejected, so the ReProcess count below can only come from these
        // events.
        var (etax, docs) = await SeedJob("A5", 2, TransferRdStatus.Rejected);
        // The middle event has an empty document number and must not mark or request anything.
        await Publish(new RegenerateXmlEvent(etax, docs[0]), new RegenerateXmlEvent(etax, ""), new RegenerateXmlEvent(etax, docs[1]));

        await WaitFor(async db => await db.JobTaskDetails.CountAsync(d => d.EtaxNo == etax && d.RdstatusId == (int)TransferRdStatus.ReProcess) == 2);
        // XmlRegenerationState is a process-wide singleton, so this test filters it by its own
        // etax; comparing with docs checks both that the empty-number event added no request and
        // that the order is kept.
        var requested = XmlRegenerationState.Instance.GetRequests().Where(r => r.EtaxNo == etax).Select(r => r.DocumentNo).ToList();
        Assert.Equal(docs, requested);
    }

    [Fact]
    public async Task A6_rd_response_delay_queues_feed_the_one_hour_resend_and_the_eight_hour_failure()
    {
        CaptureLogs();
        await using (var channel = await OpenChannel())
        {
            // The one-hour and eight-hour delay queues must exist with exactly that TTL and
            // dead-letter into the common queue.
            await AssertDelayQueue(channel, fixture.Name + "-Delay1-hour", TimeSpan.FromHours(1), CommonTarget);
            await AssertDelayQueue(channel, fixture.Name + "-Delay8-hours", TimeSpan.FromHours(8), CommonTarget);
        }

        // Four waiting documents; the second and fourth are marked answered next, so only the
        // first and third should be changed by the delay events.
        var (etax, docs) = await SeedJob("A6", 4, TransferRdStatus.Waiting);
        await SetRdStatus(etax, docs[1], TransferRdStatus.Accepted);
        await SetRdStatus(etax, docs[3], TransferRdStatus.Rejected);

        // As the delay queues dead-letter them after their TTL.
        await PutOnQueueUntil(CommonTarget, async () =>
            {
                await using var s = fixture.Scope();
                // The wait ends when two documents have moved on: the first via the one-hour event
                // to ReProcess, the third via the eight-hour event to Failed.
                return await Db(s).JobTaskDetails.CountAsync(d => d.EtaxNo == etax && (d.RdstatusId == (int)TransferRdStatus.ReProcess || d.RdstatusId == (int)TransferRdStatus.Failed)) == 2;
            },
            new HandleRDResponseOneHoursEvent(etax, docs[0], "CONV-0"),
            new HandleRDResponseOneHoursEvent(etax, docs[1], "CONV-1"),
            new HandleRDResponseOneHoursEvent(etax, "NO-SUCH-DOC", "CONV-X"),
            new HandleRDResponseEightHoursEvent(etax, docs[2], "CONV-2"),
            new HandleRDResponseEightHoursEvent(etax, docs[3], "CONV-3"));

        await using var scope = fixture.Scope();
        var statuses = await Db(scope).JobTaskDetails.Where(d => d.EtaxNo == etax).OrderBy(d => d.DocumentNo).Select(d => d.RdstatusId).ToListAsync();
        // In DocumentNo order, the answered second and fourth documents keep the statuses
        // SetRdStatus gave them, while the first and third take the values the wait condition
        // looks for.
        Assert.Equal(new int?[] { 4005, 4003, 4008, 4004 }, statuses);
        // Distinct is needed because PutOnQueueUntil may put the same events several times, which
        // can repeat a request for the first document.
        Assert.Equal(new[] { docs[0] }, XmlRegenerationState.Instance.GetRequests().Where(r => r.EtaxNo == etax).Select(r => r.DocumentNo).Distinct());
    }

    [Fact]
    public async Task A7_test_delay_message_goes_through_the_five_minute_queue_to_its_handler()
    {
        // Log lines are captured from here on; this test checks its effect only through them.
        var logs = CaptureLogs();
        await using (var channel = await OpenChannel())
        {
            await AssertDelayQueue(channel, fixture.Name + "-Delay5-minutes", TimeSpan.FromMinutes(5), CommonTarget);
            // Purging makes the count below reflect only the message published next.
            await channel.QueuePurgeAsync(fixture.Name + "-Delay5-minutes");
            await Publish(new TestDelayMsgEvent("a7 via bus"));
            // A TestDelayMsgEvent published through the bus is expected to wait in the five-minute
            // queue, not reach its handler at once.
            await WaitUntil(async () => (await channel.QueueDeclarePassiveAsync(fixture.Name + "-Delay5-minutes")).MessageCount == 1);
        }

        foreach (var message in new[] { "a7 first", "a7 second" })
        {
            // Putting the event straight on the target queue stands in for its expiry; the
            // handler's log line must start with the event name and end with ": " plus the
            // message.
            await PutOnQueueUntil(CommonTarget, () => Task.FromResult(logs.Any(l => l.StartsWith("TestDelayMsgEvent") && l.EndsWith(": " + message))), new TestDelayMsgEvent(message));
        }
    }

    [Fact]
    public async Task A8_retry_event_hands_the_wrapped_event_to_its_handler_again()
    {
        await EnsureCompanies("C1");
        await Seed(NewUser("a8-u1"), NewUser("a8-u2"));
        var logs = CaptureLogs();
        var t = new DateTime(2024, 7, 1, 7, 0, 0);
        // The handled events name their type once by class name and once by full name, and both
        // are expected to resolve; the middle one names no known type.
        await Publish(
            new RetryIntegrationEvent(nameof(UpdateUserLastLoginEvent), JsonConvert.SerializeObject(new UpdateUserLastLoginEvent("a8-u1", t)), 1),
            new RetryIntegrationEvent("NoSuchEvent", "{}"),
            new RetryIntegrationEvent(typeof(UpdateUserLastLoginEvent).FullName, JsonConvert.SerializeObject(new UpdateUserLastLoginEvent("a8-u2", t)), 2));

        // Both users reaching the same login time shows that both name forms were dispatched.
        await WaitFor(async db => await db.Users.CountAsync(u => u.UserId.StartsWith("a8") && u.DateLastLogin == t) == 2);
        Assert.Contains(logs, l => l.Contains("unknown event type NoSuchEvent"));
    }

    [Fact]
    public async Task A9_generator_events_store_the_jobs_documents_retry_failures_and_dead_letter_the_last()
    {
        var logs = CaptureLogs();
        await using var channel = await OpenChannel();
        // The generator's retry queue must hold messages for five minutes, then dead-letter them
        // into the generator queue.
        await AssertDelayQueue(channel, "valdaRia.Generator_retry", TimeSpan.FromMinutes(5), "valdaRia.Generator");
        // Purged so the single message expected later can only come from this test.
        await channel.QueuePurgeAsync("valdaRia.Generator_retry");

        // The generator sends a new job: the job and its documents are stored.
        var context = GeneratorContext("A9-JOB");
        await Publish(new GenerateDocumentEvent(context, ImportOf("A9-INV-1", "A9-INV-2"), new EventUserImportModel { UserId = "a9-importer", UserType = UserHistoryType.User }));

        // Waits for the two details of the first job to be stored.
        await WaitFor(async db => await db.JobTaskDetails.CountAsync(d => d.EtaxNo == "A9-JOB") == 2);
        await using (var scope = fixture.Scope())
        {
            var details = await Db(scope).JobTaskDetails.Where(d => d.EtaxNo == "A9-JOB").OrderBy(d => d.DocumentNo).ToListAsync();
            Assert.Equal(new[] { "A9-INV-1", "A9-INV-2" }, details.Select(d => d.DocumentNo));
            // Each detail takes its company from the context, its creator from the importing user
            // and its buyer name from the document header built by ImportOf.
            Assert.All(details, d => Assert.Equal(("A9C", 1001, "a9-importer", "Buyer Ltd"), (d.CompanyCode, d.StatusId, d.CreatedBy, d.BuyerName)));
        }

        // The same job sent again cannot be stored twice: the attempt goes to the retry queue.
        await Publish(new GenerateDocumentEvent(GeneratorContext("A9-JOB"), ImportOf("A9-INV-9")));
        // A second GenerateDocumentEvent for an already stored job fails to store and is expected
        // to end up as exactly one message on the retry queue.
        await WaitUntil(async () => (await channel.QueueDeclarePassiveAsync("valdaRia.Generator_retry")).MessageCount == 1);
        // Emptied again so the last check starts from zero.
        await channel.QueuePurgeAsync("valdaRia.Generator_retry");

        // The last retry that fails becomes a dead letter.
        await PutOnQueue("valdaRia.Generator", new RetryGeneratorDocumentEvent(GeneratorContext("A9-JOB"), ImportOf("A9-INV-9"), null, GenerateDocumenEventHandler.MaxRetry));
        // Waits for the log line reporting the job's final failure.
        await WaitUntil(() => Task.FromResult(logs.Any(l => l.Contains("A9-JOB failed after 3 retries"))));
        // At the maximum count the failure is not sent to the retry queue again.
        Assert.Equal(0u, (await channel.QueueDeclarePassiveAsync("valdaRia.Generator_retry")).MessageCount);
    }

    // ---- A10: commands through IMediatorHandler ----

    [Fact]
    public async Task A10_commands_reach_their_handlers_and_missing_rows_become_domain_notifications()
    {
        var (etax, docs) = await SeedJob("A10", 2);
        // All commands run in one scope, so its notification handler collects every notification
        // they raise.
        await using var scope = fixture.Scope();
        var bus = scope.ServiceProvider.GetRequiredService<IMediatorHandler>();
        var sent = new DateTime(2024, 8, 1, 12, 0, 0);

        Assert.True(await bus.SendCommand(new SetJobTaskJobOrderNoCommand(etax, "ORDER-7")));
        // No job has this etax, so the command returns false and is expected to raise a
        // notification.
        Assert.False(await bus.SendCommand(new SetJobTaskJobOrderNoCommand("NO-JOB", "ORDER-8")));
        Assert.True(await bus.SendCommand(new SetJobTaskDetailConversationIdCommand(etax, docs[1], "CONV-A10")));
        foreach (var (doc, mail) in new[] { (docs[0], "a@x.test"), (docs[1], "b@x.test") })
        {
            // Each of the two documents gets one email report and one SMS report with the given
            // starting status.
            Assert.True(await bus.SendCommand(new AddEmailDeliveryReportCommand { EtaxNo = etax, DocumentNo = doc, CompanyCode = "A10C", EmailAddress = mail, StatusId = 9999, DateSent = sent }));
            Assert.True(await bus.SendCommand(new AddSmsDeliveryReportCommand { EtaxNo = etax, DocumentNo = doc, CompanyCode = "A10C", SmstelNo = "0810000000", StatusId = 2003 }));
        }
        Assert.True(await bus.SendCommand(new UpdateSmsDeliveryReportCommand { EtaxNo = etax, DocumentNo = docs[1], SmstelNo = "0810000000", StatusId = 9999, Message = "delivered" }));
        // Updating the SMS report of a missing document fails and raises the second expected
        // notification.
        Assert.False(await bus.SendCommand(new UpdateSmsDeliveryReportCommand { EtaxNo = etax, DocumentNo = "NO-DOC", StatusId = 9999 }));

        var notifications = scope.ServiceProvider.GetRequiredService<IDomainNotificationHandler>();
        // Notification keys are the failing commands' type names, in the order the commands were
        // sent.
        Assert.Equal(new[] { nameof(SetJobTaskJobOrderNoCommand), nameof(UpdateSmsDeliveryReportCommand) }, notifications.GetNotifications().Select(n => n.Key));
        await using (var other = fixture.Scope())
        {
            // A fresh scope holds no notifications, so notifications are collected per scope.
            Assert.False(other.ServiceProvider.GetRequiredService<IDomainNotificationHandler>().HasNotifications());
        }

        var db = Db(scope);
        // The handlers changed rows through this same scoped context; clearing its tracker makes
        // the reads below come from the database rather than from tracked entities.
        db.ChangeTracker.Clear();
        Assert.Equal("ORDER-7", (await db.JobTasks.SingleAsync(j => j.EtaxNo == etax)).JobOrderNo);
        Assert.Equal("CONV-A10", (await db.JobTaskDetails.SingleAsync(d => d.EtaxNo == etax && d.DocumentNo == docs[1])).ConversationId);
        Assert.Equal(new[] { "a@x.test", "b@x.test" }, await db.EmailDeliveryReports.Where(r => r.EtaxNo == etax).OrderBy(r => r.EmailAddress).Select(r => r.EmailAddress).ToListAsync());
        var sms = await db.SmsdeliveryReports.Where(r => r.EtaxNo == etax).OrderBy(r => r.DocumentNo).ToListAsync();
        // Ordered by DocumentNo, the first document's SMS report keeps its starting status and the
        // second has the updated one.
        Assert.Equal(new[] { 2003, 9999 }, sms.Select(r => r.StatusId));
        Assert.Equal("delivered", sms[1].Message);
        // The update also sets a modification date on the report.
        Assert.NotNull(sms[1].DateModified);
    }

    // ---- rules the handlers rest on ----

    [Fact]
    public async Task Rd_response_checks_leave_answered_or_skipped_documents_and_report_unknown_ones()
    {
        // Three documents with no RD status; the second is then marked Skip and the third
        // ReProcess.
        var (etax, docs) = await SeedJob("RDR", 3);
        await SetRdStatus(etax, docs[1], TransferRdStatus.Skip);
        await SetRdStatus(etax, docs[2], TransferRdStatus.ReProcess);
        await using var scope = fixture.Scope();
        var bus = scope.ServiceProvider.GetRequiredService<IMediatorHandler>();

        // Each of the three documents exists, so these checks succeed whatever their current
        // status.
        Assert.True(await bus.SendCommand(new ProcessRDResponseCommand(etax, docs[0], null)));   // never answered (no status)
        Assert.True(await bus.SendCommand(new ProcessRDResponseCommand(etax, docs[1], null)));   // skipped: stays
        Assert.True(await bus.SendCommand(new ProcessRDResponseCommand(etax, docs[2], null)));   // re-sent, still no answer
        Assert.False(await bus.SendCommand(new HandleRDResponseCommand(etax, "NO-DOC", null)));
        Assert.False(await bus.SendCommand(new ProcessRdTaxInvoiceResponseCommand(etax, "NO-DOC", "C", 4003)));
        // A registration with no profile code is expected to fail.
        Assert.False(await bus.SendCommand(new ProcessTraderRegisterCommand(new TraderRegistration())));

        // Three notifications, one from each of the three commands above that returned false.
        Assert.Equal(3, scope.ServiceProvider.GetRequiredService<IDomainNotificationHandler>().GetNotifications().Count);
        var db = Db(scope);
        db.ChangeTracker.Clear();
        // The first and third documents end with the same status, while the skipped second keeps
        // its Skip status.
        Assert.Equal(new int?[] { 4008, 4009, 4008 }, await db.JobTaskDetails.Where(d => d.EtaxNo == etax).OrderBy(d => d.DocumentNo).Select(d => d.RdstatusId).ToListAsync());
    }

    [Fact]
    public async Task Rd_profile_and_trader_registration_keep_the_first_of_a_profile_code()
    {
        await using var scope = fixture.Scope();
        var bus = scope.ServiceProvider.GetRequiredService<IMediatorHandler>();
        Assert.True(await bus.SendCommand(new ProcessTraderRegisterCommand(new TraderRegistration { ProfileCode = "DUP1", CompanyName = "first" })));
        // The duplicate still returns true, but SingleAsync below shows it added no second row.
        Assert.True(await bus.SendCommand(new ProcessTraderRegisterCommand(new TraderRegistration { ProfileCode = "DUP1", CompanyName = "second" })));
        Assert.True(await bus.SendCommand(new ProcessInformStatusCommand(new RdProfile { ProfileCode = "DUP1", CompanyName = "first" })));
        Assert.True(await bus.SendCommand(new ProcessInformStatusCommand(new RdProfile { ProfileCode = "DUP1", CompanyName = "second" })));

        var db = Db(scope);
        db.ChangeTracker.Clear();
        var registration = await db.TraderRegistrations.SingleAsync(r => r.ProfileCode == "DUP1");
        // The first registration's values are kept and it is marked accepted.
        Assert.Equal(("first", true), (registration.CompanyName, registration.IsAccepted));
        Assert.Equal("first", (await db.RdProfiles.SingleAsync(p => p.ProfileCode == "DUP1")).CompanyName);
    }

    // ---- helpers ----

    private static ValdaRiaDbContext Db(AsyncServiceScope scope) => scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();

    /// <summary>
    /// Each call uses its own scope and context, so the seeded rows are saved and the context is
    /// disposed before the test goes on; AddRange takes mixed entity types because EF resolves the
    /// type of each object.
    /// </summary>
    private async Task Seed(params object[] entities)
    {
        await using var scope = fixture.Scope();
        var db = Db(scope);
        db.AddRange(entities);
        await db.SaveChangesAsync();
    }

    private async Task EnsureCompanies(params string[] codes)
    {
        await using var scope = fixture.Scope();
        var db = Db(scope);
        // Each code is checked against the database before it is added, so companies left by an
        // earlier test or run are not inserted again.
        foreach (var code in codes.Where(c => !db.Companies.Any(x => x.CompanyCode == c)))
        {
            db.Companies.Add(new Company { CompanyCode = code, CompanyName = code, IsActive = true });
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Users default to company C1 and a display name equal to the id.
    /// </summary>
    private static User NewUser(string id, string companyCode = "C1", string name = null) =>
        new() { UserId = id, CompanyCode = companyCode, DisplayName = name ?? id, AccessLevel = 1, IsActive = true, DateCreated = DateTime.Now, CreatedBy = "test" };

    /// <summary>
    /// SeedJob("A5", 2, Rejected) gives "A5-JOB" with documents "A5-INV-1" and "A5-INV-2", all
    /// Rejected; with no status given, RdstatusId stays null. Tests sort by DocumentNo and index
    /// docs, which match only while count stays below 10, since "INV-10" sorts before "INV-2".
    /// </summary>
    private async Task<(string EtaxNo, string[] DocumentNos)> SeedJob(string prefix, int count, TransferRdStatus? rdStatus = null)
    {
        var etax = prefix + "-JOB";
        var docs = Enumerable.Range(1, count).Select(i => $"{prefix}-INV-{i}").ToArray();
        var job = new JobTask { EtaxNo = etax, CompanyCode = prefix + "C", ProductCode = "P", TemplateNo = "T01", StatusId = 9999, DateCreated = DateTime.Now, CreatedBy = "test" };
        foreach (var doc in docs)
        {
            job.JobTaskDetails.Add(new JobTaskDetail
            {
                EtaxNo = etax, DocumentNo = doc, CompanyCode = prefix + "C", ProductCode = "P", TemplateNo = "T01", DocumentType = "380",
                DateDocument = DateTime.Today, StatusId = 9999, RdstatusId = (int?)rdStatus, DateCreated = DateTime.Now, CreatedBy = "test",
            });
        }
        await Seed(job);
        return (etax, docs);
    }

    private async Task SetRdStatus(string etax, string doc, TransferRdStatus status)
    {
        await using var scope = fixture.Scope();
        // ExecuteUpdateAsync runs a single UPDATE in the database without loading or tracking the
        // row.
        await Db(scope).JobTaskDetails.Where(d => d.EtaxNo == etax && d.DocumentNo == doc)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.RdstatusId, (int)status));
    }

    private async Task Publish(params IntegrationEvent[] events)
    {
        // Publishes through the root provider's bus, one event at a time, in the order given.
        var bus = fixture.Provider.GetRequiredService<IEventBus>();
        foreach (var e in events)
        {
            await bus.PublishAsync(e);
        }
    }

    private async Task<IChannel> OpenChannel()
    {
        // Broker settings come from the "EventBus" configuration section; every call opens a new
        // connection.
        var s = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        var connection = await new ConnectionFactory { HostName = s.HostName, Port = s.Port, UserName = s.UserName, Password = s.Password }.CreateConnectionAsync();
        return await connection.CreateChannelAsync();
    }

    // Puts events straight on a queue, as the broker does when a delayed message expires.
    private async Task PutOnQueue(string queue, params IntegrationEvent[] events)
    {
        await using var channel = await OpenChannel();
        foreach (var e in events)
        {
            // The message type is the event's short class name and the body is its JSON.
            var properties = new BasicProperties { Type = e.GetType().Name, ContentType = "application/json" };
            // The empty exchange name is the default exchange, which routes by queue name, so the
            // message goes straight to that queue; with mandatory false, a message for a missing
            // queue is dropped without error.
            await channel.BasicPublishAsync("", queue, false, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(e)));
        }
    }

    // The target of the delay queues ("valdaRia.API-Common") is one queue for every running program,
    // whose consumers share its messages: the events are put again until this program's effect shows.
    private async Task PutOnQueueUntil(string queue, Func<Task<bool>> effect, params IntegrationEvent[] events) =>
        await WaitUntil(async () =>
        {
            // The effect is checked before putting, so once it shows no further copies are sent;
            // after each put there is a short pause and another check, and WaitUntil repeats the
            // cycle for up to 15 s.
            if (await effect()) return true;
            await PutOnQueue(queue, events);
            await Task.Delay(800);
            return await effect();
        });

    // Re-declaring with the same arguments succeeds only when TTL and dead-letter target are these;
    // another TTL is refused by the broker.
    private async Task AssertDelayQueue(IChannel channel, string queue, TimeSpan ttl, string target)
    {
        // For a one-hour TTL the argument is 3600000 ms; the empty dead-letter exchange sends
        // expired messages to the default exchange, which routes them by the target queue name.
        Dictionary<string, object> Args(TimeSpan t) => new()
        {
            ["x-message-ttl"] = (long)t.TotalMilliseconds,
            ["x-dead-letter-exchange"] = "",
            ["x-dead-letter-routing-key"] = target,
        };
        // This declare succeeds only if the queue is new or already has exactly these arguments.
        await channel.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false, arguments: Args(ttl));
        await using var probe = await OpenChannel();
        // The probe runs on its own channel because a refused declare closes the channel it was
        // sent on; a TTL one second longer (3601000 ms for one hour) must be refused.
        await Assert.ThrowsAsync<OperationInterruptedException>(() =>
            probe.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false, arguments: Args(ttl + TimeSpan.FromSeconds(1))));
    }

    /// <summary>
    /// Each poll uses a new scope and context, so no earlier poll's cached entities affect the
    /// result.
    /// </summary>
    private async Task WaitFor(Func<ValdaRiaDbContext, Task<bool>> condition) =>
        await WaitUntil(async () =>
        {
            await using var scope = fixture.Scope();
            return await condition(Db(scope));
        });

    /// <summary>
    /// The condition is checked first, then every 200 ms; once 15 s have passed without it holding,
    /// the assertion fails the test.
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

    private ConcurrentQueue<string> CaptureLogs()
    {
        var provider = new ListLoggerProvider();
        // The provider is added to the shared logger factory and nothing here removes it, so it
        // stays registered for the rest of the fixture's life.
        fixture.Provider.GetRequiredService<ILoggerFactory>().AddProvider(provider);
        return provider.Lines;
    }

    /// <summary>
    /// Builds the generator context for company A9C with one company profile; A9 checks the stored
    /// company code against it.
    /// </summary>
    private static GeneratorContextModel GeneratorContext(string etax) => new()
    {
        ETaxNo = etax,
        GroupId = "G-" + etax,
        Company = new Company { CompanyCode = "A9C", CompanyName = "A9 Co", BasePath = "/out", IsActive = true },
        JobTask = new JobTask { EtaxNo = etax, CompanyCode = "A9C", ProductCode = "A9P", TemplateNo = "T01" },
        Product = new Product { ProductCode = "A9P", TemplateNo = "T01", CompanyCode = "A9C", IsActive = true },
        CompanyProfiles = new List<CompanyProfile> { new() { CompanyProfileId = 1, CompanyCode = "A9C0001", TaxId = "1234567890123", BranchNo = "00000" } },
        OutputPath = "/out",
        OutputPathToday = "20240101",
    };

    /// <summary>
    /// One delivery model per document number, each with a single document whose header id is that
    /// number; the buyer name "Buyer Ltd" is what A9 expects as BuyerName.
    /// </summary>
    private static DataImportModel ImportOf(params string[] documentNos) => new()
    {
        DeliveryModels = documentNos.Select(no => new DeliveryModel
        {
            DeliveryInfo = new DeliveryInfo { EmailAddress1 = "buyer@x.test", eDeliveryType = "1" },
            Documents = new List<Document>
            {
                new()
                {
                    // The nested initializers without new set properties on objects the Header
                    // already holds, so they depend on Header creating them itself.
                    Header = new Header
                    {
                        ExchangedDocument = { Id = no, TypeCode = "380", IssueDateTime = "2024-01-15" },
                        SellerTradeParty = { Id = "S1", TaxId = "123456789012300000", Name = "Seller Co" },
                        BuyerTradeParty = { Id = "B1", TaxId = "9876543210987", Name = "Buyer Ltd" },
                        SpecifiedTradeSettlementHeaderMonetarySummation = { TaxBasisTotalAmount = "100", TaxTotalAmount = "7", GrandTotalAmount = "107" },
                        Custom = { Custom32 = "E" },
                    },
                },
            },
        }).ToList(),
    };

    /// <summary>
    /// Every logger it creates writes into the same Lines queue whatever its category; a concurrent
    /// queue lets handlers log while the test reads the lines.
    /// </summary>
    private sealed class ListLoggerProvider : ILoggerProvider
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public ILogger CreateLogger(string categoryName) => new ListLogger(Lines);
        public void Dispose() { }

        private sealed class ListLogger(ConcurrentQueue<string> lines) : ILogger
        {
            /// <summary>
            /// A null scope and IsEnabled always true mean every level is captured and scopes add
            /// nothing to the lines.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            /// <summary>
            /// Only the formatter's text is kept; an exception appears only if the formatter
            /// includes it.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
                lines.Enqueue(formatter(state, exception));
        }
    }
}
