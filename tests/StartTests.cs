using System.Text;
using EventBus.RabbitMQ;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using valdaRia.Core.Application.Configurations.DependencyInjection;
using valdaRia.Core.Domain.Events;
using Xunit;

namespace valdaRia.Tests;

public class StartTests(ValdaRiaFixture fixture) : IClassFixture<ValdaRiaFixture>
{
    [Fact]
    public async Task A1_every_bootstrapped_service_resolves_and_the_startup_task_subscribes_its_handlers()
    {
        var registered = new ServiceCollection().ConfigureValdaRiaCommonSystem()
            .Where(d => !d.ServiceType.IsGenericTypeDefinition)
            .Select(d => d.ServiceType)
            .Distinct()
            .ToList();
        await using (var scope = fixture.Scope())
        {
            foreach (var type in registered)
            {
                Assert.True(scope.ServiceProvider.GetServices(type).All(s => s != null), type.FullName);
            }
        }

        var settings = fixture.Configuration.GetSection("EventBus").Get<EventBusSettings>();
        var factory = new ConnectionFactory { HostName = settings.HostName, Port = settings.Port, UserName = settings.UserName, Password = settings.Password };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        var common = await channel.QueueDeclarePassiveAsync(fixture.Name + "-Common");
        Assert.True(common.ConsumerCount > 0);
        foreach (var delay in new[] { "-Delay5-minutes", "-Delay1-hour", "-Delay8-hours" })
        {
            await channel.QueueDeclarePassiveAsync(fixture.Name + delay);
        }

        // The start also sets up the generator queues, and binds the retry event: a mandatory publish
        // that no queue takes comes back as PublishReturnException. Its unknown event is only logged.
        Assert.True((await channel.QueueDeclarePassiveAsync("valdaRia.Generator")).ConsumerCount > 0);
        await channel.QueueDeclarePassiveAsync("valdaRia.Generator_retry");
        await using var confirmed = await connection.CreateChannelAsync(new CreateChannelOptions(true, true));
        await confirmed.BasicPublishAsync(fixture.Name, nameof(RetryIntegrationEvent), true,
            new BasicProperties { Type = nameof(RetryIntegrationEvent) }, Encoding.UTF8.GetBytes("{\"EventName\":\"A1\"}"));
    }
}
