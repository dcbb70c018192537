/*
 * Sends an informational log entry to the default Exceptionless client, attaching the given model
 * as an extra object on the event.
 */
using valdaRia.Core.Domain.Interfaces;
using Exceptionless;
using Exceptionless.Logging;

namespace valdaRia.Core.Application.Services;

public class LoggingService : ILoggingService
{
    public LoggingService()
    {
        
    }

    public void Log<T>(string message, T model)
    {
        ExceptionlessClient.Default.CreateLog(message, LogLevel.Info)
                .AddObject(model)
                .Submit();
    }
}
