/*
 * Contract for startup work, exposed as one asynchronous RunAsync call.
 */
namespace valdaRia.Core.Domain.Interfaces;

public interface IRunOnServiceStartup
{
    Task RunAsync();
}
