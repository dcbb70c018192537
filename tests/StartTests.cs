/*
 * Integration tests that boot the host through a shared fixture and check what its start leaves
 * behind. The first test resolves every non-generic service from the common system setup in a
 * fresh scope. It also confirms, over a direct RabbitMQ connection built from the EventBus
 * settings, that the fixture's queues and the generator queues exist with consumers. The second
 * test deletes the profile-image folder and calls the start itself. It then creates a company and
 * a user and reads back the stored base path, the transfer report list and the user's info.
 */
using System.Security.Claims;
using System.Text;
using EventBus.RabbitMQ;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using valdaRia.Core.Application.Configurations.DependencyInjection;
using valdaRia.Core.Domain.Events;
using valdaRia.Core.Domain.Interfaces;
using valdaRia.Core.Domain.Interfaces.V2;
using valdaRia.Domain.Core.Models;
using valdaRia.Domain.Core.ViewModels;
using valdaRia.Host;
using Xunit;

namespace valdaRia.Tests;

/// <summary>
/// One ValdaRiaFixture instance is shared by both tests through xUnit's class fixture, so its
/// provider, configuration, database and broker state carry from one test to the other.
/// </summary>
public class StartTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    [Fact]
    public async Task A1_every_bootstrapped_service_resolves_and_the_startup_task_subscribes_its_handlers()
    {
        // The registrations are built on an empty ServiceCollection only to list service types.
        // Open generic definitions are dropped because they cannot be resolved without type
        // arguments, and Distinct checks a type registered several times only once.
        var registered = new ServiceCollection().ConfigureValdaRiaCommonSystem()
            .Where(d => !d.ServiceType.IsGenericTypeDefinition)
            .Select(d => d.ServiceType)
            .Distinct()
            .ToList();
        // Resolving inside a scope lets scoped registrations be built too. The scope is disposed
        // before the broker checks start.
        await using (var scope = fixture.Scope())
        {
            foreach (var type in registered)
            {
                // GetServices returns every implementation registered for the type, so each one
                // must construct. The type's full name becomes the failure message.
                Assert.True(scope.ServiceProvider.GetServices(type).All(s => s != null), type.FullName);
            }
        }

        var settings = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        // Connects with the same host, port and credentials the application reads from the
        // EventBus section.
        var factory = new ConnectionFactory { HostName = settings.HostName, Port = settings.Port, UserName = settings.UserName, Password = settings.Password };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // QueueDeclarePassiveAsync only checks that the queue exists and throws when it does not,
        // so any queue the start failed to declare fails the test here.
        var common = await channel.QueueDeclarePassiveAsync(fixture.Name + "-Common");
        // A consumer count above zero shows that a consumer is subscribed to the common queue.
        Assert.True(common.ConsumerCount > 0);
        // The three delay queues only have to exist; their consumer counts are not checked.
        foreach (var delay in new[] { "-Delay5-minutes", "-Delay1-hour", "-Delay8-hours" })
        {
            await channel.QueueDeclarePassiveAsync(fixture.Name + delay);
        }

        // The start also sets up the generator queues, and binds the retry event: a mandatory publish
        // that no queue takes comes back as PublishReturnException. Its unknown event is only logged.
        Assert.True((await channel.QueueDeclarePassiveAsync("valdaRia.Generator")).ConsumerCount > 0);
        await channel.QueueDeclarePassiveAsync("valdaRia.Generator_retry");
        // The two options turn on publisher confirmations and their tracking, so the awaited
        // publish below waits for the broker's answer.
        await using var confirmed = await connection.CreateChannelAsync(new CreateChannelOptions(true, true));
        // Publishes mandatory to the exchange named after the fixture, with the event name as both
        // routing key and message type. The test passes if this call returns without throwing.
        await confirmed.BasicPublishAsync(fixture.Name, nameof(RetryIntegrationEvent), true,
            new BasicProperties { Type = nameof(RetryIntegrationEvent) }, Encoding.UTF8.GetBytes("{\"EventName\":\"A1\"}"));
    }

    [Fact]
    public async Task Fresh_start_ships_the_rows_and_the_folder_that_D15_C7_and_G2_read()
    {
        // The start makes the profile-image folder, also when it is gone.
        var images = Path.Combine(Directory.GetCurrentDirectory(), "storage", "profile-images");
        // Deletes the folder recursively before the start runs, so the start has to create it
        // again.
        if (Directory.Exists(images)) Directory.Delete(images, true);
        await ValdaRiaComposition.StartAsync(fixture.Provider);

        await using var scope = fixture.Scope();
        // Puts a user whose sub claim is fresh-user on the HTTP context, so services in this scope
        // that read the current user find one.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sub", "fresh-user")], "test")) };
        var created = await scope.ServiceProvider.GetRequiredService<ICompanyV2Service>().CreateCompanyAsync(new CreateCompanyViewModel
            { CompanyName = "Fresh Co", TaxId = "1230000000001", Address = new CreateCompanyAddressViewModel { BranchNo = "00000", Address1 = "1 Road" } }, default);
        // Asserts that Data is a CompanyViewModel; its generated CompanyCode drives the rest of
        // the test.
        var code = Assert.IsType<CompanyViewModel>(created.Data).CompanyCode;
        var db = scope.ServiceProvider.GetRequiredService<ValdaRiaDbContext>();
        // The stored base path is storage/companies joined with the generated code; a code X gives
        // storage/companies followed by X after the platform separator.
        Assert.Equal(Path.Combine("storage/companies", code), (await db.Companies.SingleAsync(c => c.CompanyCode == code)).BasePath);

        // Asks for the new company's reports for today only. Exactly these ten codes must come
        // back in this order, so the report rows exist for a company created after the start.
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>().GetTransferReports(code, 1, DateTime.Today, DateTime.Today, null);
        Assert.Equal(new[] { "380", "388", "80", "81", "T01", "T02", "T03", "T04", "T05", "T06" }, reports.Select(r => r.Code));
        Assert.Equal("ใบกำกับภาษี", reports[1].Name);

        // The user row is added by hand with LanguageId 3, which GetUserInfoById returns as th-TH.
        // The company has no image, so CompanyImage is null.
        db.Users.Add(new User { UserId = "fresh-user", CompanyCode = code, LanguageId = 3, IsActive = true });
        await db.SaveChangesAsync();
        var user = await scope.ServiceProvider.GetRequiredService<IUserService>().GetUserInfoById("fresh-user");
        Assert.Equal(("fresh-user", code, "th-TH", null), (user.UserId, user.CompanyCode, user.LanguageCode, user.CompanyImage));
    }
}
